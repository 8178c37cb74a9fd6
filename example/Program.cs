using BASE_RFID_TMS.Models;
using GlobalVar;
using Newtonsoft.Json;
using System;
using System.Linq;

// Records a letter found for the tire ids given, then sends the same tires to the workshop before scrap.
// usage: dotnet run --project example -- TIRE_ID...
string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

// The letter number comes from the clock to the second, so two runs within one second share it and
// the second keeps the first header.
cRespon found = Process.InsertLetterFoundTire(new cCrudLetterFound
{
    data = JsonConvert.SerializeObject(args.Select(id => new cCrudLetterFoundDetail { tire_id = id })),
    letter_no = "LTF" + DateTime.Now.ToString("yyyyMMddHHmmss"), letter_date = now, location_id = "WH01",
    finder = "example", shift_groud_merch = "A", qty_found = args.Length.ToString(), photo = "",
    date_created = now, description = "tires found in the warehouse", userid = "example"
});
Console.WriteLine("Letter found: " + found.status + ", " + found.message);

// An empty slw_no asks for a new workshop number; any other value is refused.
cRespon workshop = Process.InsertSendToWorkshopBeforeScrapProcess(new cCrudSLWScrap
{
    data = JsonConvert.SerializeObject(args.Select(id => new cCrudSLWScrapTireDetail { tire_id = id, description = "before scrap" })),
    slw_no = "", date_created = now, description = "before scrap", location_id = "WS01", userid = "example"
});
Console.WriteLine("Send to workshop: " + workshop.status + ", " + workshop.message);
