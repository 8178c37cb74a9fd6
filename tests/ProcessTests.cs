/*
 * xUnit tests that call the static jobs of Process and then read the resulting rows back with
 * Dapper. Each test first inserts the rows a job reads, calls the job, and checks both the
 * returned cRespon and the tables. Exec and One each open a fresh connection, and One returns the
 * first column of the first row as a string. Counts and numbers are therefore compared as text.
 * Two tests also run submissions in parallel with Task.WaitAll, then count distinct document
 * numbers to show that none was handed out twice.
 */
using BASE_RFID_TMS.Models;
using Dapper;
using GlobalVar;
using System.Configuration;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Xunit;

namespace BASE_RFID_TMS.Tests
{
    // Each job of Process against the database behind LocalSqlServer; every test uses ids of its own.
    public class ProcessTests
    {
        /// <summary>
        /// Each call builds a new connection from the LocalSqlServer entry of the configuration
        /// file. Dapper opens and closes it inside Execute or QueryFirstOrDefault, so no
        /// transaction or session state carries over between helper calls.
        /// </summary>
        static SqlConnection Db() => new SqlConnection(ConfigurationManager.ConnectionStrings["LocalSqlServer"].ConnectionString);

        static void Exec(string sql, object p = null)
        {
            using (var cn = Db()) cn.Execute(sql, p);
        }

        /// <summary>
        /// Returns null when the query yields no row, which the error-path tests rely on to show
        /// that nothing was written.
        /// </summary>
        static string One(string sql, object p = null)
        {
            using (var cn = Db()) return cn.QueryFirstOrDefault<string>(sql, p);
        }

        [Fact]
        public void InsertKMTireDirectly_writes_tracking_and_mileage()
        {
            var r = Process.InsertKMTireDirectly(new cKMTireDirectly { date_created = "2026-12-01 08:00:00", tire_id = "T1", location_id = "L1", km = "1500", userid = "u1" });

            Assert.Equal("success", r.status);
            Assert.Equal("Set KM success.", r.message);
            // A direct KM entry is tracked under process id "002".
            Assert.Equal("002", One("select process_id from TIRE_TRACKING where tire_id='T1' and location_id='L1'"));
            // The km sent as "1500" is read back with two decimals as "1500.00".
            Assert.Equal("1500.00", One("select km from TIRE_MILEAGE_HISTORY where tire_id='T1' and location_id='L1'"));
        }

        [Fact]
        public void InsertRfidVehicle_sets_the_tag()
        {
            // The vehicle row must exist beforehand, because InsertRfidVehicle sets the tag on an
            // existing vehicle.
            Exec("insert into VEHICLE (vehicle_id) values ('V2')");

            var r = Process.InsertRfidVehicle(new cVehicle { vehicle_id = "V2", date_created = "2026-12-01 08:00:00", userid = "u2", rfid = "E200AA" });

            Assert.Equal("success", r.status);
            Assert.Equal("E200AA", One("select vehicle_rfid from VEHICLE where vehicle_id='V2'"));
        }

        [Fact]
        public void Next_document_numbers_count_up_within_the_month()
        {
            // Each entry pairs a number generator with its prefix and the table and column it
            // counts in. A number is prefix, year and month, then a four-digit counter. For
            // "202603" the first SLW number is SLW2026030001. This assumes no row for that month
            // already exists in these tables.
            var documents = new (System.Func<string, string> next, string prefix, string table, string column)[]
            {
                (Process.getNextSlwNo, "SLW", "SL_WORKSHOP", "slw_no"),
                (Process.getNextInboundId, "INB", "INBOUND", "inbound_id"),
                (Process.getNextOutboundId, "OUT", "OUTBOUND", "outbound_id"),
                (Process.getNextSMR_Id, "SMR", "SMR", "smr_id"),
                (Process.getNextSMO_Id, "SMO", "SMO", "smo_id"),
                (Process.getNextScheduleMaint, "SCH", "SCHEDULE_MAINT", "schedule_maint_id"),
            };
            foreach (var d in documents)
            {
                Assert.Equal(d.prefix + "2026030001", d.next("202603"));
                // Storing the number marks it as used. The next call for the same month must then
                // move on to 0002.
                Exec($"insert into {d.table} ({d.column}) values (@id)", new { id = d.prefix + "2026030001" });
                Assert.Equal(d.prefix + "2026030002", d.next("202603"));
            }
        }

        [Fact]
        public void getAxisByNo_takes_the_nth_axis_of_the_type()
        {
            // Three axes have type A4 (AX43, AX41, AX42) and one has B4. The expected AX42 is the
            // second in id order, not the second inserted, which would be AX41.
            Exec("insert into AXIS (axis_id, axis_type) values ('AX43','A4'),('AX41','A4'),('AX40','B4'),('AX42','A4')");

            Assert.Equal("AX42", Process.getAxisByNo("2", "A4"));
        }

        [Fact]
        public void Fleet_lookups()
        {
            // Two statements go in one batch, separated by a semicolon.
            Exec("insert into FLEET_VEHICLE (fleet_id, vehicle_id) values ('F5','V5'); insert into FLEET (fleet_id, location_type_id) values ('F5','LT5')");

            Assert.Equal("F5", Process.getMyFleetByVhc("V5"));
            Assert.Equal("LT5", Process.getLocationTypeFleet("F5"));
        }

        [Fact]
        public void Tire_lookups()
        {
            // Three statements go in one batch with no separators. T6 gets two EPCs with different
            // date_created values.
            Exec(@"insert into TIRE (tire_id, location_id) values ('T6','L6')
                   insert into EPC_TIRE (tire_id, epc_rfid, date_created) values ('T6','E6OLD','2026-01-01'),('T6','E6NEW','2026-02-01')
                   insert into TEMP_TAG_DATA (tag_id) values ('T6')");

            Assert.Equal("L6", Process.getLocationTire("T6"));
            // E6NEW is the EPC with the later date_created.
            Assert.Equal("E6NEW", Process.getEPCCurrentTire("T6"));
            // The result is 1 for an id present in TEMP_TAG_DATA and 0 for T6X, which is absent.
            Assert.Equal(1, Process.getTireValidationSync("T6"));
            Assert.Equal(0, Process.getTireValidationSync("T6X"));
        }

        [Fact]
        public void getActionType_of_an_inspection_setup()
        {
            // The lookup goes from setup IS7 through action SA7 to its type REPAIR.
            Exec("insert into SERVICE_ACTION (service_action_id, service_action_type) values ('SA7','REPAIR'); insert into INSPECT_ACTION_TYPE (inspect_setup_id, service_action_id) values ('IS7','SA7')");

            Assert.Equal("REPAIR", Process.getActionType("IS7"));
        }

        [Fact]
        public void InsertSendToWorkshopBeforeScrapProcess_moves_the_tires()
        {
            // Both tires start at L0. The job must move them to the workshop location.
            Exec("insert into TIRE (tire_id, location_id) values ('T8A','L0'),('T8B','L0')");

            var r = Process.InsertSendToWorkshopBeforeScrapProcess(new cCrudSLWScrap
            {
                data = "[{\"tire_id\":\"T8A\",\"description\":\"worn\"},{\"tire_id\":\"T8B\",\"description\":\"cut\"}]",
                slw_no = "", date_created = "2026-10-05 09:00:00", description = "scrap", location_id = "WS8", userid = "u8"
            });

            Assert.Equal("success", r.status);
            // With an empty slw_no, the number comes from the month of date_created: 2026-10 with
            // no earlier SLW rows gives SLW2026100001. The message text, spelling included, is
            // asserted exactly as the job returns it.
            Assert.Equal("Send to Workshop succesfully. ID: SLW2026100001", r.message);
            Assert.Equal("WS8", One("select location_id from SL_WORKSHOP where slw_no='SLW2026100001'"));
            // One detail row per tire in data gives two rows.
            Assert.Equal("2", One("select count(*) from SL_WORKSHOP_DETAIL where slw_no='SLW2026100001'"));
            // Both tires now carry the workshop location from the header.
            Assert.Equal("2", One("select count(*) from TIRE where location_id='WS8'"));

            // two submissions at once in the same month: each gets a number and a header of its own
            Task.WaitAll(Task.Run(() => Process.InsertSendToWorkshopBeforeScrapProcess(new cCrudSLWScrap { data = "[{\"tire_id\":\"T8C\"}]", slw_no = "", date_created = "2026-10-06 09:00:00", location_id = "WS8C", userid = "u8" })),
                         Task.Run(() => Process.InsertSendToWorkshopBeforeScrapProcess(new cCrudSLWScrap { data = "[{\"tire_id\":\"T8D\"}]", slw_no = "", date_created = "2026-10-06 09:00:00", location_id = "WS8D", userid = "u8" })));
            // The expected 3 is SLW2026100001 plus one number per parallel call. If both calls
            // took the same number, the count would be 2.
            Assert.Equal("3", One("select count(distinct slw_no) from SL_WORKSHOP where slw_no like 'SLW202610%'"));
        }

        [Fact]
        public void InsertLetterFoundTire_stocks_in_and_tracks_each_tire()
        {
            // T9A has an EPC and T9B has none, so both tracking branches are exercised.
            Exec("insert into TIRE (tire_id, location_id, status_id) values ('T9A','L0','1'),('T9B','L0','1'); insert into EPC_TIRE (tire_id, epc_rfid, date_created) values ('T9A','E9A','2026-01-01')");

            var r = Process.InsertLetterFoundTire(new cCrudLetterFound
            {
                data = "[{\"tire_id\":\"T9A\"},{\"tire_id\":\"T9B\"}]", letter_no = "LTF9", letter_date = "2026-09-01", location_id = "L9",
                finder = "Budi", shift_groud_merch = "A", qty_found = "2", photo = "ltf9.jpg", date_created = "2026-09-01 10:00:00", description = "found", userid = "u9"
            });

            Assert.Equal("success", r.status);
            Assert.Equal("The statement letter found created. Letter No: LTF9", r.message);
            Assert.Equal("L9", One("select location_id from LETTER_FOUND where letter_found_no='LTF9'"));
            Assert.Equal("2", One("select count(*) from LETTER_FOUND_DETAIL where letter_found_no='LTF9'"));
            // Each tire gets its own stock-in number from the month of date_created (2026-09). The
            // counter rises by one per tire in data order: 0001 for T9A, then 0002 for T9B.
            Assert.Equal("STI2026090001", One("select stock_in_id from TIRE_STOCK_IN where tire_id='T9A'"));
            Assert.Equal("STI2026090002", One("select stock_in_id from TIRE_STOCK_IN where tire_id='T9B'"));
            // The tracking row under process 112 carries the tire's current EPC.
            Assert.Equal("E9A", One("select epc_rfid from TIRE_TRACKING where tire_id='T9A' and process_id='112'"));
            // A tire with no EPC is tracked with "0", the same answer getEPCCurrentTire gives at
            // the end of this class.
            Assert.Equal("0", One("select epc_rfid from TIRE_TRACKING where tire_id='T9B' and process_id='112'"));
            // Both tires go from status '1' to '8' and are moved to the letter's location L9.
            Assert.Equal("2", One("select count(*) from TIRE where status_id='8' and location_id='L9'"));

            // two letters at once in the same month: each stock-in gets a number of its own
            Task.WaitAll(Task.Run(() => Process.InsertLetterFoundTire(new cCrudLetterFound { data = "[{\"tire_id\":\"T9C\"},{\"tire_id\":\"T9E\"},{\"tire_id\":\"T9G\"}]", letter_no = "LTF9C", letter_date = "2026-09-02", location_id = "L9", date_created = "2026-09-02 10:00:00", userid = "u9" })),
                         Task.Run(() => Process.InsertLetterFoundTire(new cCrudLetterFound { data = "[{\"tire_id\":\"T9D\"},{\"tire_id\":\"T9F\"},{\"tire_id\":\"T9H\"}]", letter_no = "LTF9D", letter_date = "2026-09-02", location_id = "L9", date_created = "2026-09-02 10:00:00", userid = "u9" })));
            // The expected 8 is the first letter's 2 stock-ins plus 3 from each parallel letter.
            // Any number handed out twice would lower the distinct count.
            Assert.Equal("8", One("select count(distinct stock_in_id) from TIRE_STOCK_IN where stock_in_id like 'STI202609%'"));
        }

        // the error paths that the jobs rest on

        [Fact]
        public void InsertSendToWorkshopBeforeScrapProcess_refuses_a_set_slw_no()
        {
            var r = Process.InsertSendToWorkshopBeforeScrapProcess(new cCrudSLWScrap
            {
                data = "[{\"tire_id\":\"T10\",\"description\":\"worn\"}]",
                slw_no = "SLW2026100009", date_created = "2026-10-05 09:00:00", description = "scrap", location_id = "WS10", userid = "u10"
            });

            // A preset slw_no makes the job fail.
            Assert.Equal("failed", r.status);
            // Neither the header nor a detail row for T10 may be left behind.
            Assert.Null(One("select slw_no from SL_WORKSHOP where location_id='WS10'"));
            Assert.Null(One("select slw_no from SL_WORKSHOP_DETAIL where tire_id='T10'"));
        }

        [Fact]
        public void InsertKMTireDirectly_rolls_back_when_a_statement_fails()
        {
            // The km "not a number" makes one statement of the job fail partway through.
            var r = Process.InsertKMTireDirectly(new cKMTireDirectly { date_created = "2026-12-01 08:00:00", tire_id = "T11", location_id = "L11", km = "not a number", userid = "u11" });

            Assert.Equal("failed", r.status);
            // A failure message starts with "# Failed, ", followed by the error text.
            Assert.StartsWith("# Failed, ", r.message);
            // No TIRE_TRACKING row for T11 survives, which shows the statements before the failing
            // one were rolled back.
            Assert.Null(One("select tire_id from TIRE_TRACKING where tire_id='T11'"));
        }

        [Fact]
        public void getEPCCurrentTire_answers_0_without_an_epc()
        {
            // T12 has no EPC_TIRE row, and the answer is the string "0" rather than null.
            Assert.Equal("0", Process.getEPCCurrentTire("T12"));
        }
    }
}
