/*
 * Inserts one row into a named table. cmStrInsert_app builds an INSERT that lists every column,
 * then the same column query maps each column, in column_id order, to the value at the same
 * position in set_Values.
 */
using System.Data;
using System;

public class cmInsertElement_app
{
    public int Cant_Param;
    public string[] Str_Param = new string[60];
    public object[] Obj_Param = new object[60];
    public string strDB;
    public cmDB_app cmd;

    public void Insert_Element(string ConnStr, object[] set_Values, string TableName, int Cant_Element)
    {
        cmStrInsert_app cS = new cmStrInsert_app();
        strDB = cS.strInsert(ConnStr, TableName);
        string strMoldeCol = "SELECT [Table Name] = OBJECT_NAME(c.object_id), [Column Name] = c.name, [Description] = ex.value, [tipoDato] = c.system_type_id FROM sys.columns c LEFT OUTER JOIN sys.extended_properties ex ON ex.major_id = c.object_id AND ex.minor_id = c.column_id AND ex.name = 'MS_Description' WHERE OBJECTPROPERTY(c.object_id, 'IsMsShipped')=0 AND OBJECT_NAME(c.object_id) = @TableName ORDER BY OBJECT_NAME(c.object_id), c.column_id";
        cmd = new cmDB_app();
        Cant_Param = 1;
        Str_Param[0] = "@TableName"; Obj_Param[0] = TableName;
        DataSet dsCol = cmd.dba_DataSet_Param(ConnStr, strMoldeCol, Cant_Param, Str_Param, Obj_Param);
        // set_Values needs one value per column in table column order; the parameter arrays hold
        // 60 entries, which caps the column count.
        for (int i = dsCol.Tables[0].Rows.Count - 1, j = 0; j <= i; j++)
        {
            {
                Str_Param[j] = "@" + dsCol.Tables[0].Rows[j]["Column Name"].ToString();
                Obj_Param[j] = set_Values[j];
            }
        }
        // The INSERT names all columns, so Cant_Element must equal the column count for every
        // placeholder to get a value.
        Cant_Param = Cant_Element;
        try
        {
            cmd.dba_NonQuery_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
        }
        catch (Exception)
        {
            // Exceptions reach the caller unchanged.
            throw;
        }
    }
}
