/*
 * xUnit tests that run Interfacelib against the SAJET database after reseeding it with one unit,
 * SN1. The seed links SN1 to a part, a model, a work order and key parts, and nests assembly FE1's
 * own boards under it. Each test calls one library method, checks its return code (1 on success, 2
 * on failure) and checks the JSON or message it gives back. Save tests read the written row back
 * through Read.
 */
using System;
using Xunit;

namespace MesInterfacelib.Tests
{
    // Runs against the SAJET database that stubs/start-db.sh starts; each test begins with the rows below.
    public class InterfacelibTests
    {
        readonly Interfacelib lib = new Interfacelib();
        /// <summary>
        /// Shared out targets; each call overwrites them, so a test only checks values from its
        /// latest call.
        /// </summary>
        string json, msg;

        public InterfacelibTests()
        {
            // xUnit builds a new instance for each test, so every test starts from these same rows
            // with nothing left over from an earlier test.
            foreach (string table in new[] { "G_SN_STATUS", "G_SN_KEYPARTS", "SYS_PART", "SYS_MODEL", "G_VPN_REGION_CODE", "G_WO_BASE", "G_SN_WEBSITE", "G_HT_SN_WEBSITE", "G_SN_TRAVEL" })
                ClientUtils.ExecuteSQL("DELETE FROM SAJET." + table);
            ClientUtils.ExecuteSQL("INSERT INTO SAJET.G_SN_STATUS (SERIAL_NUMBER,CUSTOMER_SN,PART_ID,WORK_ORDER) VALUES ('SN1','MAC1',1,'WO1')");
            ClientUtils.ExecuteSQL("INSERT INTO SAJET.SYS_PART VALUES (1,1,'V1','S26','BLACK')");
            ClientUtils.ExecuteSQL("INSERT INTO SAJET.SYS_MODEL VALUES (1,'S07 FATP+PA')");
            ClientUtils.ExecuteSQL("INSERT INTO SAJET.G_VPN_REGION_CODE VALUES ('V1','EU')");
            ClientUtils.ExecuteSQL("INSERT INTO SAJET.G_WO_BASE VALUES ('WO1','VPN10')");
            // FE1 is itself a key part of SN1, and its rows sit under it as a further level; two
            // of them differ only in the case of the item name.
            ClientUtils.ExecuteSQL("INSERT INTO SAJET.G_SN_KEYPARTS VALUES ('SN1','Main Board','MB1'),('SN1','FE Assembly','FE1'),('FE1','IR board','IR1'),('FE1','Ir Board','IR3')");
        }

        /// <summary>
        /// Returns the first column of the first row as text, and throws when the query yields no
        /// row; a NULL comes back as an empty string.
        /// </summary>
        static string Read(string sql)
        {
            return ClientUtils.ExecuteSQL(sql).Tables[0].Rows[0][0].ToString();
        }

        [Fact]
        public void GetKeyPartsInfo_ListsModelThenBoardsOfUnitAndItsAssembly()
        {
            Assert.Equal(1, lib.GetKeyPartsInfo("SN1", out json, out msg));
            Assert.StartsWith("[{\"ITEM\":\"MODEL_ID\",\"VALUE\":\"LASSO\"}", json);
            Assert.Contains("{\"ITEM\":\"Main Board\",\"VALUE\":\"MB1\"}", json);
            Assert.Contains("{\"ITEM\":\"IR board\",\"VALUE\":\"IR1\"}", json);
            // Only the item named exactly "IR board" is expected; the "Ir Board" row's IR3 must
            // not appear.
            Assert.DoesNotContain("IR3", json);
            Assert.Equal("OK", msg);
        }

        [Fact]
        public void GetVariablesByStation_Json_GivesColorAndSeries()
        {
            Assert.Equal(1, lib.GetVariablesByStation_Json("SN1", out json, out msg));
            // Both values come from the seeded SYS_PART row, in this order.
            Assert.Equal("[{\"Item\":\"ColorType\",\"Value\":\"BLACK\"},{\"Item\":\"SeriesID\",\"Value\":\"S26\"}]", json);
        }

        [Fact]
        public void GetRegionCode_Json_GivesRegionOfPartVpn()
        {
            Assert.Equal(1, lib.GetRegionCode_Json("SN1", out json, out msg));
            // The part's V1 is looked up in G_VPN_REGION_CODE to give EU.
            Assert.Equal("[{\"Item\":\"RegionCode\",\"Value\":\"EU\"}]", json);
        }

        [Fact]
        public void GetDateCode_Json_GivesYearMonthLK()
        {
            Assert.Equal(1, lib.GetDateCode_Json("SN1", out json, out msg));
            // The expected value is built from the clock at assert time: two-digit year, two-digit
            // month, then LK.
            Assert.Equal("[{\"Item\":\"DateCode\",\"Value\":\"" + DateTime.Now.ToString("yyMM") + "LK\"}]", json);
        }

        [Fact]
        public void GetBurnInCustomNo_GivesCustomerSn()
        {
            Assert.Equal(1, lib.GetBurnInCustomNo("SN1", out json, out msg));
            Assert.Equal("MAC1", json);
        }

        [Fact]
        public void KeyPartSerial_ResolvesToItsUnit()
        {
            // MB1 is a key part of SN1, so it gives SN1's customer serial.
            Assert.Equal(1, lib.GetBurnInCustomNo("MB1", out json, out msg));
            Assert.Equal("MAC1", json);
        }

        [Fact]
        public void UnknownSerial_Returns2WithMessage()
        {
            Assert.Equal(2, lib.GetVariablesBySNModel_Json("NOPE", out json, out msg));
            Assert.Equal("Error 没有查询到对应信息", msg);
        }

        [Fact]
        public void SaveVariablesByStation_Json_SetsPanelNo()
        {
            Assert.Equal(1, lib.SaveVariablesByStation_Json("SN1", "[{\"Item\":\"PanelNo\",\"Value\":\"P7\"}]", out msg));
            Assert.Equal("P7", Read("SELECT PANEL_NO FROM SAJET.G_SN_STATUS WHERE SERIAL_NUMBER='SN1'"));
        }

        [Fact]
        public void SaveURLBySN_Json_SecondSaveMovesFirstToHistory()
        {
            Assert.Equal(1, lib.SaveURLBySN_Json("SN1", "[{\"Item\":\"URL\",\"Value\":\"http://a\"}]", out msg));
            Assert.Equal(1, lib.SaveURLBySN_Json("SN1", "[{\"Item\":\"URL\",\"Value\":\"http://b\"}]", out msg));
            // GROUP_CONCAT joins every row with commas, so a match proves the current table holds
            // only the second URL and the history table only the first.
            Assert.Equal("http://b", Read("SELECT GROUP_CONCAT(WEBSITE) FROM SAJET.G_SN_WEBSITE"));
            Assert.Equal("http://a", Read("SELECT GROUP_CONCAT(WEBSITE) FROM SAJET.G_HT_SN_WEBSITE"));
        }

        [Fact]
        public void GetVariablesBySNModel_Json_GivesWorkOrderVpn()
        {
            Assert.Equal(1, lib.GetVariablesBySNModel_Json("SN1", out json, out msg));
            // VPN10 comes from the work order WO1, not from the part's V1.
            Assert.Equal("[{\"Item\":\"VPN_Code\",\"Value\":\"VPN10\"}]", json);
        }

        [Fact]
        public void CheckSnRoute_PassesKnownUnit()
        {
            Assert.Equal(1, lib.CheckSnRoute("SN1", out msg));
            Assert.Equal("OK", msg);
        }

        [Fact]
        public void SaveResult_Json_RecordsPass()
        {
            Assert.Equal(1, lib.SaveResult_Json("SN1", "[{\"Result\":\"PASS\"}]", out msg));
            Assert.Equal("PASS", Read("SELECT RESULT FROM SAJET.G_SN_TRAVEL WHERE SERIAL_NUMBER='SN1'"));
        }

        [Fact]
        public void SaveResult_Json_FailKeepsMessageAndStopsRoute()
        {
            Assert.Equal(1, lib.SaveResult_Json("SN1", "[{\"Result\":\"FAIL\",\"FailMessage\":\"电流过大\"}]", out msg));
            // The fail text is stored in the CAVITY column.
            Assert.Equal("电流过大", Read("SELECT CAVITY FROM SAJET.G_SN_TRAVEL WHERE SERIAL_NUMBER='SN1'"));
            // After a FAIL, the route check for the same unit gives 2.
            Assert.Equal(2, lib.CheckSnRoute("SN1", out msg));
            Assert.Equal(1, lib.SaveResult_Json("SN1", "[{\"Result\":\"PASS\"}]", out msg));
            // A NULL and an empty CAVITY both read as an empty string here.
            Assert.Equal("", Read("SELECT CAVITY FROM SAJET.G_SN_TRAVEL WHERE SERIAL_NUMBER='SN1' AND RESULT='PASS'"));
        }

        [Fact]
        public void GetInfoByName_GivesKeyPartsOfGroup()
        {
            Assert.Equal(1, lib.GetInfoByName("SN1", "Main Board", out json, out msg));
            // This exact-match expects a space after each colon and comma, unlike the other JSON
            // results.
            Assert.Equal("[{\"Item\": \"Main Board\", \"Value\": \"MB1\"}]", json);
            Assert.Equal("OK", msg);
        }
    }
}
