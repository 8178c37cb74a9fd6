/*
 * Plain data carriers between callers and Process: cRespon is the result with flag, status and
 * message, and each other class is the input of one job. Every field is a string, so numbers and
 * dates such as km, qty_found and date_created travel as text. The data fields hold a JSON array
 * of the matching detail class, built with JsonConvert in the example and written by hand in the
 * tests.
 */
namespace GlobalVar
{
    public class cRespon
    {
        public bool flag { get; set; }
        public string status { get; set; }
        public string message { get; set; }
    }

    public class cKMTireDirectly
    {
        public string date_created { get; set; }
        public string tire_id { get; set; }
        public string location_id { get; set; }
        public string km { get; set; }
        public string userid { get; set; }
    }

    public class cVehicle
    {
        public string vehicle_id { get; set; }
        public string date_created { get; set; }
        public string userid { get; set; }
        public string rfid { get; set; }
    }

    public class cCrudSLWScrap
    {
        /// <summary>
        /// A JSON array of cCrudSLWScrapTireDetail. The tests show that a non-empty slw_no gives a
        /// failed result, so callers pass an empty one and read the generated number from the
        /// message.
        /// </summary>
        public string data { get; set; }
        public string slw_no { get; set; }
        public string date_created { get; set; }
        public string description { get; set; }
        public string location_id { get; set; }
        public string userid { get; set; }
    }

    public class cCrudSLWScrapTireDetail
    {
        public string tire_id { get; set; }
        public string description { get; set; }
    }

    public class cCrudLetterFound
    {
        public string data { get; set; }
        public string letter_no { get; set; }
        public string letter_date { get; set; }
        public string location_id { get; set; }
        public string finder { get; set; }
        public string shift_groud_merch { get; set; }
        public string qty_found { get; set; }
        public string photo { get; set; }
        public string date_created { get; set; }
        public string description { get; set; }
        public string userid { get; set; }
    }

    public class cCrudLetterFoundDetail
    {
        public string tire_id { get; set; }
    }
}
