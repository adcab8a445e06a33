using System;
using System.Data;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace Britevex.Post.Tests
{
    /// <summary>
    /// The rules of the Oracle layer that the loaders rest on, run on the stand-in.
    /// </summary>
    public class OracleLayerTests
    {
        [Fact]
        public void VirtualPackageRecordNamesFileAlsoWithoutLocationAndRefusesMissingPackage()
        {
            using (StandIn a = new StandIn(StandIn.Site))
            {
                a.Execute("insert into GOODSGROUPS(ID, NAME) values(1, 'Bread')");
                a.Enqueue(12, 3, "GR", "1");

                Assert.EndsWith("240305140709_12_3.SVP", a.Download(12, 3));
                BaseException error = Assert.Throws<BaseException>(() => a.Download(99, 3));
                Assert.Equal("Нет записи о виртуальном пакете № 99", error.Message);
            }
        }

        [Fact]
        public void KeyViolationAndLostRowAreRecognized()
        {
            using (StandIn a = new StandIn(StandIn.Site))
            using (IOracleDatabase db = a.Open())
            {
                a.Execute("insert into GOODSGROUPS(ID, NAME) values(1, 'Bread')");
                Exception duplicate = Record.Exception(() => OracleRunner.ExecuteNonQuery("insert into Zentemex.GOODSGROUPS(ID) values(1)", db.Connection));
                Assert.True(OracleRunnerException.IsUniqueKeyViolation(new BaseException("wrapped", duplicate)));
                Assert.False(OracleRunnerException.IsDBConcurrencyException(duplicate));

                // An adapter update of a row that is no longer there.
                using (OracleSafeAdapter adapter = new OracleSafeAdapter("select ID, NAME from Zentemex.GOODSGROUPS", db.Connection))
                {
                    DataTable table = new DataTable();
                    Assert.Equal(1, OracleRunner.Fill(adapter, table));
                    adapter.UpdateCommand = db.Connection.CreateCommand("update Zentemex.GOODSGROUPS set NAME=:pNAME where ID=:pID");
                    adapter.UpdateCommand.Parameters.Add("pNAME", OracleDbType.Varchar2, 100, "NAME");
                    adapter.UpdateCommand.Parameters.Add("pID", OracleDbType.Decimal, 22, "ID");
                    a.Execute("delete from GOODSGROUPS");
                    table.Rows[0]["NAME"] = "Rye";
                    Exception lost = Record.Exception(() => OracleRunner.Update(adapter, table));
                    Assert.True(OracleRunnerException.IsDBConcurrencyException(lost));
                    Assert.False(OracleRunnerException.IsUniqueKeyViolation(lost));
                }
            }
        }

        [Fact]
        public void AnonymousBlockRunsProcedureCall()
        {
            using (StandIn a = new StandIn(StandIn.Site))
            using (IOracleDatabase db = a.Open())
            {
                a.Execute("insert into GOODSGROUPS(ID) values(1)", "insert into GOODSGROUPS(ID) values(2)", "insert into GOODSGROUPS(ID) values(3)");
                OracleRunner.ExecuteNonQuery(SqlText.Format("begin\n Zentemex.SMPostLoadObjArray({0:S},{1:S});\n Delete from Zentemex.TTPostObj where ObjID={2:S};\n end;", "GR", "ID > 1", "3"), db.Connection);
                Assert.Equal("2", OracleRunner.ExecuteScalar<string>("select ObjID from Zentemex.TTPostObj", db.Connection));
            }
        }

        [Fact]
        public void LockHeldByOneSessionFailsOnAnother()
        {
            using (StandIn a = new StandIn(StandIn.Site))
            using (IOracleDatabase first = a.Open())
            using (IOracleDatabase second = a.Open())
            {
                ZentemexObject held = new ZentemexObject("GR", "1");
                ZentemexObject free = new ZentemexObject("GR", "2");
                using (new LockObject(first.Connection, held))
                using (LockMultiObjects locker = new LockMultiObjects(second.Connection, new[] { held, free }))
                {
                    Assert.True(locker.HasErrors);
                    Assert.Equal(new[] { held }, locker.FailedObjects.Keys);
                    Assert.Equal(held, locker.FailedObjects[held].Id);
                }
                // Both locks are released on dispose.
                using (LockMultiObjects locker = new LockMultiObjects(second.Connection, new[] { held, free }))
                    Assert.False(locker.HasErrors);
            }
        }

        [Fact]
        public void OutputAndReturnParametersComeBackAsCallersCastThem()
        {
            using (StandIn a = new StandIn(StandIn.Site))
            using (IOracleDatabase db = a.Open())
            {
                a.Execute("insert into SMDOCUMENTS(ID, DOCTYPE, DOCSTATE, CREATEDAT, TOTALSUM) values('D1', 'WI', 2, to_date('2024-03-01 10:00:00','YYYY-MM-DD HH24:MI:SS'), 30.25)");
                using (OracleSafeCommand command = db.Connection.CreateCommand("Zentemex.SMPostBeginUpdateDoc"))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("pSrcDb", OracleDbType.Decimal).Value = 1m;
                    command.Parameters.Add("pType", OracleDbType.Varchar2).Value = "WI";
                    command.Parameters.Add("pID", OracleDbType.Varchar2).Value = "D1";
                    OracleSafeParameter state = command.Parameters.Add("pCurrState", OracleDbType.Int32);
                    state.Value = "1";
                    state.Direction = ParameterDirection.InputOutput;
                    OracleSafeParameter date = command.Parameters.Add("pDocDate", OracleDbType.Date);
                    date.Direction = ParameterDirection.Output;
                    OracleSafeParameter sum = command.Parameters.Add("pTotalSum", OracleDbType.Decimal);
                    sum.Direction = ParameterDirection.Output;
                    OracleRunner.ExecuteNonQuery(command);

                    Assert.Equal(2, (int)state.Value);
                    Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), (DateTime)date.Value);
                    Assert.Equal(30.25m, (decimal)sum.Value);
                }
                using (OracleSafeCommand command = db.Connection.CreateCommand("Zentemex.Post.GetObjectVersion"))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("aObjType", OracleDbType.Varchar2).Value = "GR";
                    command.Parameters.Add("aObjID", OracleDbType.Varchar2).Value = "1";
                    OracleSafeParameter result = new OracleSafeParameter("Result", OracleDbType.Date);
                    result.Direction = ParameterDirection.ReturnValue;
                    command.Parameters.Add(result);
                    OracleRunner.ExecuteNonQuery(command);
                    Assert.Equal(DBNull.Value, result.Value);
                }
            }
        }
    }
}
