/*
 * Wraps a manufacturing database reached through ClientUtils behind methods that return 1 on
 * success or 2 on failure, with a message in an out parameter. All public methods except
 * GetDateCode_Json first pass the scanned number through GetSNorKeypartsSN. That call maps a
 * key-part serial to its parent unit serial before any query runs. Read methods return JSON made
 * by Newtonsoft from DataTables, and write methods take a JSON array holding one object and read
 * named fields from it. Every public method catches its own exceptions, so a database or JSON
 * error becomes return 2 with the exception text in msg.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using OracleClient = System.Data.OracleClient;


namespace MesInterfacelib
{
    public class Interfacelib
    {     
        /// <summary>
        /// The machine's host name is captured once when the object is built and sent to the stored
        /// procedures as the terminal identity.
        /// </summary>
        string StationID = System.Net.Dns.GetHostName();
        /// <summary>
        /// Shared between calls of SaveResult_Json, which resets it on every call before use.
        /// </summary>
        string FailMessage = string.Empty;
        public Interfacelib()
        {            
            // ClientUtils.url is set through the type name, so it is a static setting.
            // Constructing any instance overwrites the endpoint for every caller in the process,
            // and it must be set before any query method runs.
            ClientUtils.url = "tcp://10.33.20.83:8085";
        }
        public int GetInfoByName(string sn, string cmd, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // Each parameter is an object array of direction, Oracle type, name and value.
                // Output parameters are seeded with an empty string.
                object[][] Param = new object[4][];
                Param[0] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TSN", SN };
                Param[1] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TCMD", cmd };
                Param[2] = new object[] { ParameterDirection.Output, OracleClient.OracleType.VarChar, "O_JSON", "" };
                Param[3] = new object[] { ParameterDirection.Output, OracleClient.OracleType.VarChar, "O_MSG", "" };
                DataSet ds = ClientUtils.ExecuteProc("SAJET.SJ_GETSN_INFO_NA", Param);
                // The output parameters come back as columns of the first row of the first
                // returned table.
                boards_Json = ds.Tables[0].Rows[0]["O_JSON"].ToString();
                msg = ds.Tables[0].Rows[0]["O_MSG"].ToString();
                // Returns 1 whenever the procedure call completes, whatever O_MSG says, so callers
                // must inspect msg to tell a business failure from success.
                return 1;
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }
        public int CheckSnRoute(string sn, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);                
                object[][] Param = new object[9][];
                Param[0] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TSN", SN };
                // Every input except the serial and the terminal is sent empty.
                Param[1] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TTERMINAL", StationID };
                Param[2] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TUSERNO", "" };
                Param[3] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TWO", "" };
                Param[4] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TCARTON_NO", "" };
                Param[5] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TPALLET_NO", "" };
                Param[6] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TKPSN", "" };
                Param[7] = new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "TLOT_NO", "" };
                Param[8] = new object[] { ParameterDirection.Output, OracleClient.OracleType.VarChar, "TRES", "" };
                DataSet ds = ClientUtils.ExecuteProc("SAJET.SJ_CKRT_ROUTE_NA", Param);
                msg = ds.Tables[0].Rows[0]["TRES"].ToString();
                // Only the exact text OK counts as a pass. Any other text is handed back in msg
                // with return code 2, so the caller sees the procedure's reason.
                if (msg == "OK")
                {
                    return 1;
                }
                return 2;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return 2;
            }
        }        
        public int GetKeyPartsInfo(string sn, out string boards_Json, out string msg)       
        {
            try
            { 
                string SN = GetSNorKeypartsSN(sn);
                // This is a UNION of six branches, each yielding ITEM, VALUE and its own ROWNUM.
                // They cover board key parts recorded directly on the unit, in two overlapping
                // direct groups, and boards held by the unit's sub-assemblies. A further branch
                // covers boards held inside a part recorded under the RE SA group, and another
                // covers the IR board and power board inside the FE Assembly part. One more branch
                // adds a MODEL_ID row whose value comes from DECODE of the model name, with a
                // final default for names not listed. UNION drops a row only when item, value and
                // RN all match.
                string sql = "select T.ITEM,VAlue from (\r\n                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(\r\n                                select serial_number from sajet.g_sn_status where serial_number=:SN or CUSTOMER_SN=:SN)  and ITEM_GROUP in('IO BOARD','RJ45 BOARD','AMP BOARD','PMU BOARD','FE Assembly','Main Board','Button Board','POE Board','SCI Board','MBB SA') \r\n                                UNION\r\n                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(\r\n                                SELECT ITEM_PART_SN FROM SAJET.G_SN_KEYPARTS B,SAJET.G_SN_STATUS A WHERE A.SERIAL_NUMBER=B.SERIAL_NUMBER AND B.ITEM_GROUP IN('FE Assembly','Main Board','Button Board','POE Board','SCI Board','MBB SA') AND (A.SERIAL_NUMBER= :SN OR A.CUSTOMER_SN=:SN)) \r\n                                AND ITEM_GROUP IN('IR BOARD','Mid MIC board','Main Board','Button Board','POE Board','SCI Board','MBB SA')\r\n                                union\r\n                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(\r\n                                select serial_number from sajet.g_sn_status where serial_number=:SN or CUSTOMER_SN=:SN)  and ITEM_GROUP in('BTBOARD','POWERBOARD','TOPASSW','Main Board','Button Board','POE Board','SCI Board','MBB SA') \r\n                                union\r\n                                select 'MODEL_ID' Item, DECODE(c.MODEL_NAME,'S03-SL PACK','Optimo1_SL','S03 PACK','Optimo1_S','S07 FATP+PA','LASSO','S08-FATP+PA','RAVEN','Bravo','S09 FATP+PA','Prima') Value ,ROWNUM RN \r\n                                from SAJET.G_SN_STATUS a,SAJET.SYS_PART b,SAJET.SYS_MODEL c where (a.SERIAL_NUMBER=:SN or a.CUSTOMER_SN=:SN) and a.PART_ID = b.PART_ID and b.MODEL_ID = c.MODEL_ID \r\n                                union\r\n                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(\r\n                                select ITEM_PART_SN from sajet.g_sn_keyparts  where serial_number in(\r\n                                select serial_number from sajet.g_sn_status where serial_number=:SN or CUSTOMER_SN=:SN) and ITEM_GROUP='RE SA' )  \r\n                                and ITEM_GROUP in('IO BOARD','RJ45 BOARD','AMP BOARD','PMU BOARD','FE Assembly','Main Board','Button Board','POE Board','SCI Board','MBB SA')\r\n                                union\r\n                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(\r\n                                select ITEM_PART_SN from sajet.g_sn_keyparts  where serial_number in(\r\n                                select serial_number from sajet.g_sn_status where serial_number=:SN or CUSTOMER_SN=:SN) and ITEM_GROUP='FE Assembly' )\r\n                                and ITEM_GROUP in('IR board','POWER_BOARD') ) T\r\n                                ORDER BY CASE WHEN ITEM='MODEL_ID' THEN 0 ELSE RN END";
                // A single SN binding serves every :SN placeholder in the query.
                object[][] Param ={new object[]{ ParameterDirection.Input,OracleClient.OracleType.VarChar,"SN",SN }};
                DataTable dt = ClientUtils.ExecuteSQL(sql, Param).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // Newtonsoft serializes a DataTable as a JSON array with one object per row,
                    // keyed by the column names the query returns.
                    boards_Json = JsonConvert.SerializeObject(dt);
                    msg = "OK";
                    return 1;
                }
                boards_Json = "";
                // An empty result is a failure with a fixed error message, distinct from an
                // exception message.
                msg = "Error 没有查询到对应信息";
                return 2;
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }
        public int GetVariablesByStation_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // Unlike the region and key-part queries, this matches only SERIAL_NUMBER and not
                // CUSTOMER_SN. Only the first row is used.
                string sql = "select B.OPTION26,B.OPTION28 from SAJET.G_SN_STATUS A,SAJET.SYS_PART B WHERE A.SERIAL_NUMBER=:SN AND A.PART_ID = B.PART_ID ";
                object[][] Param = { new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "SN", SN } };
                DataTable dt = ClientUtils.ExecuteSQL(sql, Param).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // The result is reshaped into Item and Value rows, so the JSON reads
                    // [{"Item":"ColorType","Value":...},{"Item":"SeriesID","Value":...}].
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("Item");
                    dt1.Columns.Add("Value");
                    dt1.Rows.Add("ColorType", dt.Rows[0]["OPTION28"]);
                    dt1.Rows.Add("SeriesID", dt.Rows[0]["OPTION26"]);
                    boards_Json = JsonConvert.SerializeObject(dt1);
                    msg = "OK";
                    return 1;
                }
                boards_Json = "";
                msg = "Error 没有查询到对应信息";
                return 2;
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }
        public int GetRegionCode_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // Region code is found by joining the part's OPTION21 to the VPN column of the
                // region table. The unit can be matched by either serial or customer serial.
                string sql = "SELECT C.REGION_CODE FROM SAJET.G_SN_STATUS A,SAJET.SYS_PART B,SAJET.G_VPN_REGION_CODE C WHERE B.OPTION21=C.VPN AND A.PART_ID=B.PART_ID AND (A.SERIAL_NUMBER=:SN OR A.CUSTOMER_SN=:SN)";
                object[][] Param = { new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "SN", SN } };
                DataTable dt = ClientUtils.ExecuteSQL(sql, Param).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("Item");
                    dt1.Columns.Add("Value");
                    // Only the first matching region row is returned, even if the join yields
                    // several.
                    dt1.Rows.Add("RegionCode", dt.Rows[0][0]);
                    boards_Json = JsonConvert.SerializeObject(dt1);
                    msg = "OK";
                    return 1;
                }
                boards_Json = "";
                msg = "Error 没有查询到对应Region信息";
                return 2;
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }
        public int GetDateCode_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {
                // The date code is built from the database server's clock, not the client's: a
                // two-digit year and two-digit month followed by a fixed two-letter suffix. The sn
                // argument is not consulted.
                string sql = "SELECT TO_CHAR(sysdate,'YYMM')||'LK' DATECODE FROM DUAL";               
                DataTable dt = ClientUtils.ExecuteSQL(sql).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("Item");
                    dt1.Columns.Add("Value");
                    dt1.Rows.Add("DateCode", dt.Rows[0]["DATECODE"]);
                    boards_Json = JsonConvert.SerializeObject(dt1);
                    msg = "OK";
                    return 1;
                }
                boards_Json = "";
                msg = "Error 没有查询到对应datecode信息";
                return 2;
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }
        public int GetBurnInCustomNo(string sn, out string csnid, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // The customer serial is aliased MAC. The lookup matches SERIAL_NUMBER only.
                string sql = "SELECT CUSTOMER_SN MAC  from SAJET.G_SN_STATUS  where SERIAL_NUMBER=:SN ";
                object[][] Param = { new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "SN", SN } };
                DataTable dt = ClientUtils.ExecuteSQL(sql, Param).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // A null CUSTOMER_SN becomes an empty string through DBNull.ToString, and the
                    // method still returns 1.
                    csnid = dt.Rows[0]["MAC"].ToString();
                    msg = "OK";
                    return 1;
                }
                csnid = "";
                msg = "Error 没有查询到对应信息";
                return 2;
            }
            catch (Exception ex)
            {
                csnid = "";
                msg = ex.Message;
                return 2;
            }
        }
        public int SaveVariablesByStation_Json(string sn, string boards_Json, out string msg)
        {
            try
            {               
                string SN = GetSNorKeypartsSN(sn);
                // The caller sends a JSON array with one object. Trimming the brackets leaves that
                // object, for example [{"Value":"P1"}] becomes {"Value":"P1"}. Input with several
                // objects then fails to parse as one JObject and ends in return 2.
                boards_Json = boards_Json.Trim(new char[] { '[', ']' });
                JObject obj = JsonConvert.DeserializeObject<JObject>(boards_Json);
                // A missing Value key makes the indexer return null, and ToString then throws,
                // which the catch turns into return 2.
                string value = obj["Value"].ToString();
                string sql = "UPDATE SAJET.G_SN_STATUS set PANEL_NO=:VALUE where SERIAL_NUMBER=:SN ";
                object[][] Param= {new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"SN",SN },
                                          new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"VALUE",value } };
                // The affected-row count is not checked, so an unknown serial still returns 1 with
                // OK.
                ClientUtils.ExecuteSQL(sql, Param);
                msg = "OK";
                return 1;
            }
            catch (Exception ex)
            {          
                msg = ex.Message;
                return 2;
            }
        }
        public int SaveURLBySN_Json(string sn, string boards_Json, out string msg)
        {
            try
            {                
                string SN = GetSNorKeypartsSN(sn);
                boards_Json = boards_Json.Trim(new char[] { '[', ']' });
                JObject obj = JsonConvert.DeserializeObject<JObject>(boards_Json);
                string value = obj["Value"].ToString();
                string sql = "SELECT * FROM SAJET.G_SN_WEBSITE WHERE SERIAL_NUMBER =:SN";
                object[][] Param = { new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "SN", SN } };
                // Existing website rows are archived and replaced instead of updated in place.
                DataTable dt = ClientUtils.ExecuteSQL(sql, Param).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // The copy into the history table must run before the delete, or the previous
                    // website value is lost.
                    sql = "INSERT INTO SAJET.G_HT_SN_WEBSITE SELECT * FROM SAJET.G_SN_WEBSITE WHERE SERIAL_NUMBER =:SN";
                    // The SN-only parameter array is reused for the archive and delete statements.
                    // The insert needs a second array that also carries VALUE.
                    ClientUtils.ExecuteSQL(sql, Param);

                    sql = "DELETE FROM SAJET.G_SN_WEBSITE WHERE SERIAL_NUMBER =:SN";
                    ClientUtils.ExecuteSQL(sql, Param);

                    sql = "INSERT INTO SAJET.G_SN_WEBSITE (SERIAL_NUMBER,WEBSITE,UPDATE_TIME) VALUES (:SN,:VALUE,SYSDATE)";
                    object[][] Param4 = {new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "SN", SN },
                                          new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "VALUE", value } };
                    ClientUtils.ExecuteSQL(sql, Param4);
                    msg = "OK";
                    return 1;
                }
                // No earlier row exists, so the value is inserted directly with the server time.
                sql = "INSERT INTO SAJET.G_SN_WEBSITE (SERIAL_NUMBER,WEBSITE,UPDATE_TIME) VALUES (:SN,:VALUE,SYSDATE)";
                object[][] Param1 = {new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "SN", SN },
                                          new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "VALUE", value } };
                ClientUtils.ExecuteSQL(sql, Param1);
                msg = "OK";
                return 1;
            }
            catch (Exception ex)
            {               
                msg = ex.Message;
                return 2;
            }
        }
        public int GetVariablesBySNModel_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {                
                string SN = GetSNorKeypartsSN(sn);
                // The value comes from the work order of the unit and not from the part, and is
                // returned under the item name VPN_Code.
                string SQL = "select B.WO_OPTION10 from sajet.g_sn_status A,SAJET.G_WO_BASE B where A.SERIAL_NUMBER=:SN AND A.WORK_ORDER = B.WORK_ORDER";
                object[][] Param = { new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "SN", SN } };
                DataTable dt = ClientUtils.ExecuteSQL(SQL, Param).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("Item");
                    dt1.Columns.Add("Value");
                    dt1.Rows.Add("VPN_Code", dt.Rows[0]["WO_OPTION10"]);
                    boards_Json = JsonConvert.SerializeObject(dt1);                  
                    msg = "OK";
                    return 1;
                }
                boards_Json = "";
                msg = "Error 没有查询到对应信息";
                return 2;
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }
       
        public int SaveResult_Json(string sn, string boards_Json, out string msg)
        {
            try
            {               
                string SN = GetSNorKeypartsSN(sn);
                boards_Json = boards_Json.Trim(new char[] { '[', ']' });
                JObject obj = JsonConvert.DeserializeObject<JObject>(boards_Json);
                // Result is required. A missing key throws on ToString and yields return 2.
                string Result = obj["Result"].ToString();
                // Cleared first so a fail message from an earlier call on this instance is not
                // sent with a pass.
                FailMessage = string.Empty;
                // The comparison ignores case, so fail and Fail also count. FailMessage is read
                // only then, and a FAIL without that key throws and returns 2.
                if (Result.ToUpper() == "FAIL")
                {
                    FailMessage = obj["FailMessage"].ToString();
                }
                // The fail message travels in the I_CAVITY slot. The remaining inputs other than
                // serial, terminal and result are blank.
                object[][] Param = {new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_SN",SN },
                                          new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_TERMINAL",StationID},
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_RESULT",Result },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_ERRCODE","" },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_OP","" },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_WO","" },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_KPSN","" },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_LOT_NO","" },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_TOOL_NO","" },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_MACHINE","" },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_CAVITY",FailMessage },
                                         new object[] { ParameterDirection.Input,OracleClient.OracleType.VarChar,"I_RECORD_ID","" },
                                         new object[] { ParameterDirection.Output,OracleClient.OracleType.VarChar,"O_RES","" } };
                DataSet ds = ClientUtils.ExecuteProc("SAJET.SJ_ADD_RECORD_NA", Param);
                msg = ds.Tables[0].Rows[0]["O_RES"].ToString();
                // As in CheckSnRoute, only the exact OK from O_RES is a pass, and any other text
                // is returned in msg.
                if (msg == "OK")
                {
                    return 1;
                }
                return 2;
            }
            catch (Exception ex)
            {                
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Resolves a scanned number to a unit serial. If it is recorded as a key part, the first
        /// parent SERIAL_NUMBER is used; for example, a board scanned as B1 inside unit U1 resolves
        /// to U1. Otherwise the input is returned unchanged, whether or not it exists as a unit.
        /// Exceptions are not caught here and reach the caller's catch block.
        /// </summary>
        private string GetSNorKeypartsSN(string sn)
        {
            string SN = sn;
            string sql = "SELECT SERIAL_NUMBER FROM SAJET.G_SN_KEYPARTS WHERE ITEM_PART_SN=:SN";
            object[][] Param = { new object[] { ParameterDirection.Input, OracleClient.OracleType.VarChar, "SN", sn } };
            DataTable dt = ClientUtils.ExecuteSQL(sql, Param).Tables[0];
            if (dt.Rows.Count != 0)
            {
                SN = dt.Rows[0][0].ToString();
            }
            else
            {
                // This second lookup only confirms the serial exists as a unit. It returns the
                // same value that was searched for, so the result equals the input either way.
                string sql1 = "SELECT SERIAL_NUMBER FROM SAJET.G_SN_STATUS WHERE SERIAL_NUMBER=:SN";
                DataTable dt1 = ClientUtils.ExecuteSQL(sql1, Param).Tables[0];
                if (dt1.Rows.Count != 0)
                {
                    SN = dt1.Rows[0][0].ToString();
                }
            }
            return SN;
        }        
    }
}
