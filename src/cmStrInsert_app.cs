/*
 * Builds an INSERT statement for a table by reading its column names from sys.columns in column_id
 * order and naming a parameter @column for each.
 */
using System.Data;
using System.Text;

public class cmStrInsert_app
{ 
    public int Cant_Param;
    public string[] Str_Param = new string[60];
    public object[] Obj_Param = new object[60];
    public string strDB;
    public DataSet dsDB;
    public cmDB_app cmd;

    public string strInsert(string ConnStr, string TableName)
    {
        strDB = "SELECT [Table Name] = OBJECT_NAME(c.object_id), [Column Name] = c.name, [Description] = ex.value, [tipoDato] = c.system_type_id FROM sys.columns c LEFT OUTER JOIN sys.extended_properties ex ON ex.major_id = c.object_id AND ex.minor_id = c.column_id AND ex.name = 'MS_Description' WHERE OBJECTPROPERTY(c.object_id, 'IsMsShipped')=0 AND OBJECT_NAME(c.object_id) = @TableName ORDER BY OBJECT_NAME(c.object_id), c.column_id";
        cmd = new cmDB_app();
        Cant_Param = 1;
        Str_Param[0] = "@TableName"; Obj_Param[0] = TableName;
        dsDB = cmd.dba_DataSet_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
        DataTable dt = dsDB.Tables[0];

        // If no columns are found, Hasta is -1, both loops are skipped and the result has empty
        // column and value lists.
        int Hasta = dt.Rows.Count - 1;
        StringBuilder stb = new StringBuilder();
        // Only the table name is bracket-quoted, with ] doubled; column names are appended as
        // read. Example: columns Id and Name give INSERT INTO [T] (Id, Name) VALUES (@Id, @Name).
        stb.Append("INSERT INTO [" + (TableName ?? "").Replace("]", "]]") + "] (");
        for (int i = 0; i <= Hasta; i++)
        {
            if (i < Hasta)
            {
                stb.Append(dt.Rows[i]["Column Name"].ToString() + ", ");
            }
            else
            {
                stb.Append(dt.Rows[i]["Column Name"].ToString());
            }
        }
        stb.Append(") VALUES (");
        for (int i = 0; i <= Hasta; i++)
        {
            if (i < Hasta)
            {
                stb.Append("@" + dt.Rows[i]["Column Name"].ToString() + ", ");
            }
            else
            {
                stb.Append("@" + dt.Rows[i]["Column Name"].ToString());
            }
        }
        stb.Append(")");
        return stb.ToString();
    }
}
