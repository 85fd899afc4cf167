/*
 * Tests of the database helpers, each against its own SQLite file in a temporary directory. xUnit
 * builds a new instance for every test, so the constructor creates that file by running schema.sql
 * through dba_NonQuery_Param, and Dispose deletes the directory afterwards. The tests then write
 * rows through the helper classes and read them back with the same helpers.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

public class DatabaseTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("zenlaTro").FullName;
    private readonly string connStr;

    public DatabaseTests()
    {
        connStr = "Data Source=" + Path.Combine(dir, "zenlaTro.db");
        // Zero parameters with empty arrays, because the schema script binds nothing.
        new cmDB_app().dba_NonQuery_Param(connStr, File.ReadAllText("schema.sql"), 0, new string[0], new object[0]);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DbApp_WritesCountsAndReadsBackWithParameters()
    {
        cmDB_app db = new cmDB_app();
        string[] names = { "@idEmpresa", "@Nombre", "@Mail" };

        db.dba_NonQuery_Param(connStr, "INSERT INTO secEmpresa (idEmpresa, Nombre, Mail) VALUES (@idEmpresa, @Nombre, @Mail)", 3, names, new object[] { 7, "Acme SA", "rrhh@acme.example;otro@acme.example" });
        // Three names are passed with one value and a count of 1. The test expects only the first
        // pair, @idEmpresa, to be bound.
        object count = db.dba_Escalar_Param(connStr, "SELECT COUNT(*) FROM secEmpresa WHERE idEmpresa = @idEmpresa", 1, names, new object[] { 7 });
        DataSet ds = db.dba_DataSet_Param(connStr, "SELECT Nombre, Mail FROM secEmpresa WHERE idEmpresa = @idEmpresa", 1, names, new object[] { 7 });

        Assert.Equal(1, Convert.ToInt32(count));
        // Cant is read after the DataSet query, the last call on db. That query returned one row.
        Assert.Equal(1, db.Cant);
        Assert.Equal("Acme SA", ds.Tables[0].Rows[0]["Nombre"].ToString());
        // Two addresses joined by ';' go in and must come back as one unchanged text.
        Assert.Equal("rrhh@acme.example;otro@acme.example", ds.Tables[0].Rows[0]["Mail"].ToString());
    }

    [Fact]
    public void StrInsert_ListsEveryColumnOfTheAuditTableInOrder()
    {
        string sql = new cmStrInsert_app().strInsert(connStr, "cynovo_TrustAudit");

        // The expected text fixes the column order that schema.sql declares for the table. It also
        // fixes that each parameter is named @ followed by its column.
        Assert.Equal("INSERT INTO [cynovo_TrustAudit] (FechaHora, Operacion, Estado, Usuario, EmisorCorto, FechaVencimiento, Emisor, Descripcion)"
            + " VALUES (@FechaHora, @Operacion, @Estado, @Usuario, @EmisorCorto, @FechaVencimiento, @Emisor, @Descripcion)", sql);
    }

    [Fact]
    public void InsertElement_WritesTheAuditRowOfASigningRun_AndThrowsWhenTheInsertFails()
    {
        // Eight values, one per column, in the table's order. The dates are strings, and the
        // ItemArray comparison below needs them to come back as the same strings.
        object[] audit = { "20261214 9:5", "SIGN_DSC", "A", "dgomez", "CN=AC Raiz Medica, O=Cert", "20311214", "CN=AC Raiz Medica, O=Certificadora Medica SA, C=AR", "Proceso Medicina Laboral" };

        new cmInsertElement_app().Insert_Element(connStr, audit, "cynovo_TrustAudit", 8);

        DataSet ds = new cmDB_app().dba_DataSet_Param(connStr, "SELECT * FROM cynovo_TrustAudit", 0, new string[0], new object[0]);
        Assert.Equal(audit, ds.Tables[0].Rows[0].ItemArray);

        // A null Operacion must make Insert_Element throw rather than return quietly.
        audit[1] = null;
        Assert.ThrowsAny<Exception>(() => new cmInsertElement_app().Insert_Element(connStr, audit, "cynovo_TrustAudit", 8));
    }
}
