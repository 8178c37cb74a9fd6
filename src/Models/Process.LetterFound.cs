/*
 * Records a found-tire letter and, for each tire in its JSON detail list, writes a detail row, a
 * stock-in row and a tracking row, and updates the tire's status and location, all inside one SQL
 * transaction. The letter header and each detail row are inserted only when no matching row
 * exists, but the stock-in and tracking inserts and the status update run for every listed item.
 * The outcome is returned as a cRespon whose flag, status and message tell the caller whether the
 * whole batch committed.
 */
using Dapper;
using GlobalVar;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace BASE_RFID_TMS.Models
{
    public partial class Process
    {
        #region Letter found (LTF)
        public static cRespon InsertLetterFoundTire(cCrudLetterFound p)
        {
            // This runs before the try block, so a null p.data throws straight to the caller with
            // no cRespon; a JSON "null" yields a null list, which fails in the foreach below and
            // is caught there.
            List<cCrudLetterFoundDetail> dataDetail = JsonConvert.DeserializeObject<List<cCrudLetterFoundDetail>>(p.data);

            cRespon r = new cRespon();
            // The flag stays true unless the catch block runs, and the success or failure text is
            // chosen from it after the connection closes.
            r.flag = true; r.status = ""; r.message = "";

            DateTime postedDate = DateTime.Now;
            // The yyyyMM key, a four-digit year then a two-digit month such as 03, is passed to
            // NextStockInId. Parsing also happens outside the try, so an unparseable date_created
            // throws to the caller.
            string yearmonth = Convert.ToDateTime(p.date_created).ToString("yyyyMM");

            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["LocalSqlServer"].ToString()))
            {
                connection.Open();
                // Every insert and update below joins this transaction, so the letter and all of
                // its tires are saved together or not at all.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // one letter at a time numbers its stock-ins, until it commits
                        connection.Execute("EXEC sp_getapplock @Resource = 'TIRE_STOCK_IN', @LockMode = 'Exclusive'", null, transaction);
                        // An existing letter_found_no is left untouched, and the detail loop still
                        // runs against it.
                        connection.Execute(@"IF (NOT EXISTS (select TOP 1 letter_found_no from LETTER_FOUND where letter_found_no=@letter_no) ) 
                                    BEGIN 
                                        INSERT INTO LETTER_FOUND 
                                        (letter_found_no,letter_found_date,location_id,finder, shift_group_mech, qty_found, description, photo,date_created,is_delete,userid)
                                        values (@letter_no,@letter_date,@location_id,@finder,@shift_groud_merch,@qty_found,@description,@photo,@date_created,0,@userid)
                                    END 
                                
                                ", new { letter_no = p.letter_no, letter_date = p.letter_date, location_id = p.location_id, finder = p.finder, shift_groud_merch = p.shift_groud_merch, qty_found = p.qty_found, photo = p.photo, date_created = p.date_created,description=p.description, userid = p.userid }, transaction);
                        foreach (var item in dataDetail)
                        {
                            // The tire's current EPC is read here so it can be copied into the
                            // tracking row below.
                            string current_epc_tire = getEPCCurrentTire(item.tire_id);

                            // Details are unique per letter number, letter date and tire, so a
                            // tire listed twice gets one detail row but two stock-in and tracking
                            // rows.
                            connection.Execute(@"IF (NOT EXISTS (select TOP 1 letter_found_no from LETTER_FOUND_DETAIL where letter_found_no=@letter_no and letter_found_date=@letter_date and tire_id=@tire_id) ) 
                                    BEGIN 
                                        INSERT INTO LETTER_FOUND_DETAIL 
                                        (letter_found_no,letter_found_date,tire_id,date_created,is_delete,userid)
                                        values (@letter_no,@letter_date,@tire_id,@date_created,0,@userid)
                                    END 
                                
                                ", new { letter_no = p.letter_no, letter_date = p.letter_date, date_created = p.date_created, tire_id = item.tire_id, date_modified = postedDate, userid = p.userid }, transaction);

                            // The stock-in id comes from NextStockInId for the month, and the app
                            // lock taken above keeps other holders of that lock from numbering at
                            // the same time.
                            connection.Execute(@"
                                            insert into tire_stock_in (stock_in_id, date_created, location_id, tire_id, is_delete,date_modified, userid)
                                           values ([dbo].[NextStockInId](@yearmonth),@date_created,@location_id,@tire_id,0,@date_created,@userid)", new { yearmonth = yearmonth, location_id = p.location_id, date_created = p.date_created, tire_id = item.tire_id, userid = p.userid }, transaction);

                            // The tracking row uses fixed process and order values, with
                            // date_created as both created and modified time.
                            connection.Execute(@"insert into tire_tracking (tire_id,epc_rfid, process_id, smo_id, smr_id, location_id, is_delete, date_created,date_modified, userid)
                                         values (@tire_id,@current_epc_tire,'112','XXX','XXX',@location_id,0,@date_created,@date_created,@userid)", new { tire_id = item.tire_id, userid = p.userid, current_epc_tire = current_epc_tire, location_id = p.location_id, date_created = p.date_created }, transaction);



                            //update status tire

                            connection.Execute(@"     
                                    UPDATE TIRE SET status_id='8',location_id = @location_id, date_modified = @date_created, userid=@userid WHERE tire_id = @tire_id
                                    ",
                           new { location_id = p.location_id, date_created = p.date_created, tire_id = item.tire_id, userid = p.userid }, transaction);


                        }
                        // With sp_getapplock's default transaction owner, committing also releases
                        // the TIRE_STOCK_IN lock.
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // Rolling back undoes the header and every item, so a failure on the last
                        // tire saves none of them.
                        transaction.Rollback();
                        r.flag = false;
                        r.message = "# Failed, " + e.Message;
                    }
                }
                connection.Close();
            }

            if (r.flag == true)
            {
                r.message = "The statement letter found created. Letter No: " + p.letter_no; r.status = "success";
            }
            else
            {
                r.status = "failed";
            }

            return r;
        }
        #endregion
    }
}
