/*
 * Database operations for tire and vehicle records, run against the "LocalSqlServer" connection
 * string. The static methods fall into two groups. Write methods (mileage entry, vehicle RFID
 * assignment, send-to-workshop batches) run their SQL inside one transaction. They report the
 * outcome in a cRespon whose flag starts true and is cleared only by a caught exception; status
 * and message are filled afterwards from that flag. Lookup helpers each open a short-lived
 * connection, fill a DataTable from one query and return the first row's column, or a default when
 * no row comes back. The workshop method uses getNextSlwNo to number a new batch while it holds an
 * application lock.
 */
using Dapper;
using GlobalVar;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.SqlClient;
using System.Configuration;

namespace BASE_RFID_TMS.Models
{
    public partial class Process
    {
        /// <summary>
        /// Records a mileage reading for one tire by writing a tracking row and a mileage history
        /// row together, so either both rows exist afterwards or neither does.
        /// </summary>
        public static cRespon InsertKMTireDirectly(cKMTireDirectly p)
        {
            // The response starts as success; only the catch block below clears flag, and the
            // status and final message are chosen from it after the connection is closed.
            cRespon r = new cRespon();
            r.flag = true;
            r.status = "";
            r.message = "";

            // Fixed process code written into the TIRE_TRACKING row for this kind of entry.
            string process_id = "002";
            // Converting date_created happens before any connection is opened, so a value that
            // cannot be converted throws here with nothing written.
            string ym = Convert.ToDateTime(p.date_created).ToString("yyyyMM");
            // The "LocalSqlServer" connection string entry must exist in configuration for this
            // line to succeed.
            using (SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["LocalSqlServer"].ToString()))
            {

                cn.Open();

                // Both inserts below are enlisted in this transaction through the transaction
                // argument; Dapper needs it because the connection has an open transaction.
                using (SqlTransaction t = cn.BeginTransaction())
                {
                    try
                    {
                        // The tracking row uses literal values for epc_rfid (0), smo_id and smr_id
                        // ('XXX') and is_delete (0); only tire, location, date and user come from
                        // the caller.
                        cn.Execute(@"
                                        INSERT INTO TIRE_TRACKING (tire_id,epc_rfid, process_id, smo_id, smr_id, location_id,is_delete, date_created, userid)
                                            values
                                            (@tire_id,0,@process_id, 'XXX','XXX', @location_id,0, @date_created, @userid)
                                    
                                ",  new
                        {
                            date_created = p.date_created,
                            tire_id = p.tire_id,
                            location_id = p.location_id,
                            process_id = process_id,
                            userid = p.userid
                        }, transaction: t);

                        // The km value is stored only in the mileage history row, under the same
                        // date, tire and location as the tracking row.
                        cn.Execute(@"
                                    INSERT INTO TIRE_MILEAGE_HISTORY 
                                 (date_created,tire_id,location_id,km, is_delete,userid)
                                 values (@date_created,@tire_id,@location_id,@km,0,@userid)
                              
                                
                            ", new
                        {
                            date_created = p.date_created,
                            tire_id = p.tire_id,
                            location_id = p.location_id,
                            km = p.km,
                            userid = p.userid
                        }, transaction: t);

                        // Commit happens only after both inserts succeed; an exception from either
                        // skips this and lands in the catch.
                        t.Commit();

                    }
                    catch (Exception e)
                    {
                        // The rollback undoes the first insert if the second one failed, and the
                        // exception text is kept in the message behind a "# Failed, " prefix.
                        t.Rollback();
                        r.flag = false;
                        r.message = "# Failed, " + e.Message;
                    }

                }

                cn.Close();
            }

            // A caught failure keeps its exception message and gets status "failed"; otherwise the
            // message is replaced with a fixed success text.
            if (r.flag)
            {
                r.message = "Set KM success.";
                r.status = "success";
            }
            else
            {
                r.status = "failed";
            }

            return r;

        }

        /// <summary>
        /// Assigns an RFID value to a vehicle by updating its VEHICLE row, stamping the modified
        /// date and user from the request.
        /// </summary>
        public static cRespon InsertRfidVehicle(cVehicle p)
        {
            cRespon r = new cRespon();
            r.flag = true;
            r.status = "";
            r.message = "";

            // The conversion of date_created throws for a value that cannot be converted, before
            // the update is attempted.
            string ym = Convert.ToDateTime(p.date_created).ToString("yyyyMM");
            using (SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["LocalSqlServer"].ToString()))
            {
                cn.Open();

                using (SqlTransaction t = cn.BeginTransaction())
                {
                    try
                    {
                        // An unknown vehicle_id matches no row; the update then affects nothing
                        // and raises no error, so the response still reports success.
                        cn.Execute(@"
                                UPDATE VEHICLE SET VEHICLE_RFID=@rfid, DATE_MODIFIED=@date_created, USERID=@userid WHERE VEHICLE_ID=@vehicle_id
                               
                            ", new
                        {
                            vehicle_id = p.vehicle_id,
                            date_created = p.date_created,
                            userid = p.userid,
                            rfid = p.rfid,
                        }, transaction: t);

                        // The transaction wraps a single statement, so commit or rollback covers
                        // only this update.
                        t.Commit();

                    }
                    catch (Exception e)
                    {
                        // On failure the flag is cleared and the database error text becomes the
                        // message.
                        t.Rollback();
                        r.flag = false;
                        r.message = "# Failed, " + e.Message;
                    }

                }

                cn.Close();
            }

            if (r.flag)
            {
                // The success message echoes the RFID and vehicle id that were sent in the
                // request.
                r.message = "RFID Registration for Vehicle. Rfid: " + p.rfid + " Vehicle ID:" + p.vehicle_id??"";
                r.status = "success";
            }
            else
            {
                r.status = "failed";
            }

            return r;

        }

        /// <summary>
        /// Returns the next send-to-workshop number for a yyyyMM string by calling the scalar
        /// function NextSendToWorkshopBeforeScrapNo; the function decides the format and the
        /// counter.
        /// </summary>
        public static string getNextSlwNo(string yearmonth)
        {
            string val1 = "";
            // Opens its own connection, separate from any caller's transaction, so it sees only
            // data that other connections have committed.
            DataTable dt = new DataTable("SCRAP");
            string query = "select no=[dbo].[NextSendToWorkshopBeforeScrapNo](@yearmonth) ";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            // AddWithValue sends the yearmonth string as given; the caller is expected to pass the
            // yyyyMM form, such as "202401" for January 2024.
            SelectCommand.Parameters.AddWithValue("@yearmonth", yearmonth);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            // A CommandTimeout of 0 lets the query run with no time limit.
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            // A scalar function select always gives one row, so the value returned is whatever the
            // function yields; the direct string cast expects non-NULL text.
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["no"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Returns the next inbound number for a yyyyMM string from the NextInbound scalar
        /// function, using the same fill-and-read pattern as getNextSlwNo.
        /// </summary>
        public static string getNextInboundId(string yearmonth)
        {
            string val1 = "";
            DataTable dt = new DataTable("INBOUND");
            string query = "select no=[dbo].[NextInbound](@yearmonth) ";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            // The yearmonth parameter is passed through unchanged to the function.
            SelectCommand.Parameters.AddWithValue("@yearmonth", yearmonth);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                // The function result is read from the column aliased "no" in the query.
                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["no"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Returns the next outbound number for a yyyyMM string from the NextOutbound scalar
        /// function.
        /// </summary>
        public static string getNextOutboundId(string yearmonth)
        {
            string val1 = "";
            DataTable dt = new DataTable("OUTBOUND");
            string query = "select no=[dbo].[NextOutbound](@yearmonth) ";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            // Any numbering rule, such as a reset per month, lives in the SQL function and not
            // here.
            SelectCommand.Parameters.AddWithValue("@yearmonth", yearmonth);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["no"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Returns the next SMR number for a yyyyMM string from the NextSMRId scalar function.
        /// </summary>
        public static string getNextSMR_Id(string yearmonth)
        {
            string val1 = "";
            DataTable dt = new DataTable("SCRAP");
            string query = "select no=[dbo].[NextSMRId](@yearmonth) ";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            // Only yearmonth is sent; the function works out the counter from what is already
            // stored.
            SelectCommand.Parameters.AddWithValue("@yearmonth", yearmonth);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["no"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Returns the axis_id at a 1-based position among the axis rows of one type, counted in
        /// axis_id order.
        /// </summary>
        public static string getAxisByNo(string no, string axis_type)
        {
            string val = "";
            DataTable dt = new DataTable("axis");
            // ROW_NUMBER numbers the rows of the given type by axis_id. For example, if the type
            // has ids A1, A2 and A3 in that order, no "2" selects A2 and no "4" selects nothing.
            string query = @"
                                select * from(
                                SELECT ROW_NUMBER() OVER (Order by axis_id) AS rn, axis_type, axis_id
                                FROM axis where axis_type=@axis_type) as X where X.rn=@no ";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            // no is sent as a string and SQL Server converts it to compare with the row number;
            // text that is not a number makes the query fail.
            SelectCommand.Parameters.AddWithValue("@no", no);
            SelectCommand.Parameters.AddWithValue("@axis_type", axis_type);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            // Without a row at that position the method returns an empty string.
            if (dt.Rows.Count > 0)
            {

                val = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["axis_id"]).FirstOrDefault();
            }

            return val;

        }

        /// <summary>
        /// Returns the next schedule-maintenance number for a yyyyMM string from the
        /// getnextschedulemaintid scalar function.
        /// </summary>
        public static string getNextScheduleMaint(string yearmonth)
        {
            string val1 = "";
            DataTable dt = new DataTable("SCRAP");
            string query = "select no=[dbo].[getnextschedulemaintid](@yearmonth) ";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            // As with the other number helpers, the yyyyMM string is the only input.
            SelectCommand.Parameters.AddWithValue("@yearmonth", yearmonth);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["no"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Returns the fleet_id linked to a vehicle in fleet_vehicle, or an empty string when the
        /// vehicle is in no fleet.
        /// </summary>
        public static string getMyFleetByVhc(string vehicle_id)
        {
            string val1 = "";
            DataTable dt = new DataTable("SCRAP");
            // The column is aliased "no" so the reading code matches the other helpers; with
            // several fleet rows, which one comes first is not fixed because the query has no
            // ORDER BY.
            string query = "select no=fleet_id from fleet_vehicle where vehicle_id=@vehicle_id ";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            SelectCommand.Parameters.AddWithValue("@vehicle_id", vehicle_id);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["no"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Returns the next SMO number for a yyyyMM string from the NextSMOId scalar function.
        /// </summary>
        public static string getNextSMO_Id(string yearmonth)
        {
            string val1 = "";
            DataTable dt = new DataTable("SCRAP");
            string query = "select no=[dbo].[NextSMOId](@yearmonth) ";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            // The function result is a string, read from the "no" column below.
            SelectCommand.Parameters.AddWithValue("@yearmonth", yearmonth);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["no"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Reports whether a tag id exists in TEMP_TAG_DATA: 1 when at least one row matches, 0
        /// otherwise.
        /// </summary>
        public static int getTireValidationSync(string tire_id)
        {
            int val1 = 0;
            DataTable dt = new DataTable("TEMP_TAG_DATA");
            // The tire id is compared against the tag_id column, and only the count of rows
            // matters.
            string query = "select tag_id from TEMP_TAG_DATA where tag_id=@tire_id";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;


            SelectCommand.Connection = conn;

            SelectCommand.Parameters.AddWithValue("@tire_id", tire_id);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            // Several matching rows still give 1; the value is a presence flag, not a count.
            if (dt.Rows.Count > 0)
            {

                val1 = 1;
            }

            return val1;

        }

        /// <summary>
        /// Returns the location_type_id of a fleet, or an empty string for an unknown fleet_id.
        /// </summary>
        public static string getLocationTypeFleet(string fleet_id)
        {
            string val1 = "";
            DataTable dt = new DataTable("SCRAP");
            string query = "select location_type_id from fleet where fleet_id=@fleet_id";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;

            SelectCommand.Connection = conn;

            // The fleet id comes from the caller, for instance a value returned by
            // getMyFleetByVhc.
            SelectCommand.Parameters.AddWithValue("@fleet_id", fleet_id);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["location_type_id"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Returns the location_id currently stored on the tire row, or an empty string when the
        /// tire does not exist.
        /// </summary>
        public static string getLocationTire(string tire_id)
        {
            string val1 = "";
            DataTable dt = new DataTable("SCRAP");
            string query = "select location_id from tire where tire_id=@tire_id";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;

            SelectCommand.Connection = conn;

            // The value read here is the one that InsertSendToWorkshopBeforeScrapProcess
            // overwrites when it moves a tire to a workshop location.
            SelectCommand.Parameters.AddWithValue("@tire_id", tire_id);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["location_id"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Returns the most recently created EPC for a tire from EPC_TIRE, or the string "0" when
        /// the tire has none.
        /// </summary>
        public static string getEPCCurrentTire(string tire_id)
        {
            string val1 = "";
            DataTable dt = new DataTable("EPC_TIRE");
            // TOP 1 with date_created descending picks the newest tag; if two rows share the
            // newest date, which one is returned is not fixed.
            string query = "select top 1  epc_rfid from EPC_TIRE where tire_id=@tire_id order by date_created desc";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;

            SelectCommand.Connection = conn;

            SelectCommand.Parameters.AddWithValue("@tire_id", tire_id);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            // Unlike the other helpers, the no-row case yields "0" and not an empty string, so
            // callers compare against "0".
            if (dt.Rows.Count > 0)
            {

                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["epc_rfid"]).FirstOrDefault();
            }
            else
            {

                val1 = "0";
            }

            return val1;

        }

        /// <summary>
        /// Returns the service action type linked to an inspection setup through
        /// INSPECT_ACTION_TYPE and SERVICE_ACTION, or an empty string when there is no link.
        /// </summary>
        public static string getActionType(string inspect_setup_id)
        {
            string val1 = "";
            DataTable dt = new DataTable("SCRAP");
            // The inner join drops action links whose service action row is missing; with several
            // links only the first row read is used, and there is no ORDER BY to fix which one.
            string query = @"select SA.service_action_type from INSPECT_ACTION_TYPE IAT
                                inner join SERVICE_ACTION SA on SA.service_action_id = IAT.service_action_id
                                where inspect_setup_id=@inspect_setup_id";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString;

            SqlCommand SelectCommand = new SqlCommand();
            SelectCommand.CommandText = query;

            SelectCommand.Connection = conn;

            SelectCommand.Parameters.AddWithValue("@inspect_setup_id", inspect_setup_id);

            SqlDataAdapter objAdap = new SqlDataAdapter(SelectCommand);
            objAdap.SelectCommand.CommandTimeout = 0;
            conn.Open();
            objAdap.Fill(dt);
            conn.Close();
            if (dt.Rows.Count > 0)
            {

                // Only the first value is kept even when the join returns more rows.
                val1 = dt.Rows.Cast<DataRow>().Select(dr => (string)dr["service_action_type"]).FirstOrDefault();
            }

            return val1;

        }

        /// <summary>
        /// Creates a new send-to-workshop batch: it takes a number, writes the header and one
        /// detail row per tire, and moves each tire to the request's location, all in one
        /// transaction.
        /// </summary>
        public static cRespon InsertSendToWorkshopBeforeScrapProcess(cCrudSLWScrap p)
        {
            // p.data holds a JSON array of tire detail objects and is parsed before any
            // validation; a parse error is not caught and propagates to the caller.
            List<cCrudSLWScrapTireDetail> data = JsonConvert.DeserializeObject<List<cCrudSLWScrapTireDetail>>(p.data);

            cRespon r = new cRespon();
            r.flag = true;
            r.status = "";
            r.message = "";

            // _slw_no stays empty unless a number is taken inside the transaction, and it is
            // reported in the success message.
            string _slw_no = "";
            // The tire modification time comes from the server clock at the start of the call,
            // while the detail and header rows use the caller's date_created.
            DateTime postedDate = DateTime.Now;
            string ym = Convert.ToDateTime(p.date_created).ToString("yyyyMM");
            // Only a request without a batch number ("0" or empty) creates a batch; any other
            // slw_no skips all database work and returns failure with an empty message.
            if (p.slw_no == "0" || p.slw_no == "")
            {
                using (SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["LocalSqlServer"].ToString()))
                {


                    cn.Open();

                    using (SqlTransaction t = cn.BeginTransaction())
                    {
                        try
                        {
                            // one submission at a time takes the next number, until it commits
                            cn.Execute("EXEC sp_getapplock @Resource = 'SL_WORKSHOP', @LockMode = 'Exclusive'", transaction: t);
                            // The number is taken while the exclusive lock is held. The lock
                            // belongs to the transaction and is released by its commit or
                            // rollback, so another submission cannot take the same number before
                            // this batch's header is committed.
                            _slw_no = getNextSlwNo(ym);

                            // The header is inserted only if no row with this number exists yet.
                            // The description parameter is supplied but not referenced by this
                            // statement.
                            cn.Execute(@"IF (NOT EXISTS (select TOP 1 slw_no from SL_WORKSHOP where slw_no=@no_slw) ) 
                                        BEGIN 
                                            INSERT INTO SL_WORKSHOP 
                                         (slw_no,date_created,location_id,is_delete,userid)
                                         values (@no_slw,@date_created,@location_id,0,@userid)
                                        END 
                                
                                    ", new
                            {
                                no_slw = _slw_no,
                                date_created = p.date_created,
                                description = p.description,
                                location_id = p.location_id,
                                userid = p.userid
                            }, transaction: t);

                            // An empty array still commits a header with no detail rows.
                            foreach (cCrudSLWScrapTireDetail item in data)
                            {
                                // A tire already listed under the same number and date_created is
                                // skipped. Its location update sits in the same BEGIN block, so a
                                // duplicate tire id in the array is inserted and moved once only.
                                cn.Execute(@"IF (NOT EXISTS (select TOP 1 slw_no from SL_WORKSHOP_DETAIL where slw_no=@no_slw and date_created=@date_created and tire_id=@tire_id) ) 
                                        BEGIN 
                                            INSERT INTO SL_WORKSHOP_DETAIL 
                                         (slw_no,date_created,tire_id,description,is_delete,userid)
                                         values (@no_slw,@date_created,@tire_id,@description,0,@userid)

                                            UPDATE TIRE set location_id=@location_id,date_modified=@date_modified where tire_id=@tire_id
                                        END 
                                
                                    ", new
                                {
                                    no_slw = _slw_no,
                                    date_created = p.date_created,
                                    tire_id = item.tire_id,
                                    description = item.description,
                                    location_id = p.location_id,
                                    date_modified = postedDate,
                                    userid = p.userid
                                }, transaction: t);
                            }

                            // Commit makes the header, all detail rows and all tire moves visible
                            // together and releases the lock.
                            t.Commit();

                        }
                        catch (Exception e)
                        {
                            // Any exception inside the try, including a null array from the JSON,
                            // rolls back every row written so far and returns the error text.
                            t.Rollback();
                            r.flag = false;
                            r.message = "# Failed, " + e.Message;
                        }

                    }

                    cn.Close();
                }
            }
            else
            {
                r.flag = false;
            }

            if (r.flag)
            {
                // The success message includes the number that was assigned to the batch.
                r.message = "Send to Workshop succesfully. ID: " + _slw_no;
                r.status = "success";
            }
            else
            {
                r.status = "failed";
            }

            return r;

        }
    }
}
