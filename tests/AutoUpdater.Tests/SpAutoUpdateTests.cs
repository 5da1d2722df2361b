using AutoUpdater.DataAccess;
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace AutoUpdater.Tests
{
    // What the jobs read from the POS database's SP_AUTO_UPDATE, through clsAutoUpdateBAL
    public class SpAutoUpdateTests
    {
        static DataSet Call(string status, string version = null, string filename = null)
        {
            var bal = new clsAutoUpdateBAL { SP_STATUS = status, Version = version, Filename = filename };
            return bal.GetDataSet(bal);
        }

        [Fact]
        public void PopupTimesAreKeptPerVersionAndMoveOnByTheInterval()
        {
            using (var env = new StandIns())
            {
                env.WriteConfig();
                DataRow first = Call("GetFirstPopupStartTime", "1.0.0.2").Tables[0].Rows[0];
                clsGenericDalAutoUpdate.Con = null; // the program starts again
                DataRow again = Call("GetFirstPopupStartTime", "1.0.0.2").Tables[0].Rows[0];
                DataRow second = Call("GetSecondPopupStartTime", "1.0.0.2").Tables[0].Rows[0];
                DataRow next = Call("UpdateNextPopupTime", "1.0.0.2").Tables[0].Rows[0];

                Assert.Equal(first["FirstPopupLimit"], again["FirstPopupLimit"]);
                Assert.Equal(4, Math.Round(((DateTime)first["FirstPopupLimit"] - (DateTime)first["ServerDateTime"]).TotalHours, 1));
                Assert.Equal(10L, first["AU_LastRemainderBefore"]);
                Assert.Equal(2, Math.Round(((DateTime)second["SecondPopupLimit"] - (DateTime)second["ServerDateTime"]).TotalHours, 1));
                Assert.Equal(30, Math.Round(((DateTime)next["AU_NextPopupTime"] - (DateTime)first["AU_NextPopupTime"]).TotalMinutes));

                env.Sql("UPDATE ConfigurationMaster SET AU_SecondPopupHours = NULL");
                Assert.Equal("", Convert.ToString(Call("GetSecondPopupStartTime", "1.0.0.2").Tables[0].Rows[0]["SecondPopupLimit"]));
            }
        }

        [Fact]
        public void FindPCNameGivesTheMachinesTheVersionsAndTheOtherConnectedHosts()
        {
            using (var env = new StandIns("DB-SERVER"))
            {
                env.WriteConfig();
                Call("GetFirstPopupStartTime", "1.0.0.2");
                using (var till = new SqlConnection(env.ConnectionString + ";Workstation ID=TILL-2"))
                {
                    till.Open();
                    DataSet ds = Call("FindPCName", filename: "POSDB");

                    Assert.Equal(new object[] { Environment.MachineName, "DB-SERVER" }, ds.Tables[0].Rows[0].ItemArray);
                    Assert.Equal(new object[] { "1.0.0.1", "1.0.0.2" }, ds.Tables[1].Rows[0].ItemArray);
                    Assert.Equal(new object[] { "TILL-2" }, ds.Tables[2].Rows[0].ItemArray);
                }
            }
        }

        [Fact]
        public void StopPOSAndStartPOSSetAndClearTheFlag()
        {
            using (var env = new StandIns())
            {
                env.WriteConfig();
                var bal = new clsAutoUpdateBAL { SP_STATUS = "StopPOS" };
                bal.DataOpration(bal);
                Assert.Equal(1L, env.Sql("SELECT IsPOSStopped FROM ConfigurationMaster"));

                bal.SP_STATUS = "StartPOS";
                bal.DataOpration(bal);
                Assert.Equal(0L, env.Sql("SELECT IsPOSStopped FROM ConfigurationMaster"));
            }
        }
    }
}
