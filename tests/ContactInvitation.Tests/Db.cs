/*
 * Shared test helpers: Reset rebuilds the database from schema.sql, Execute runs SQL with
 * positional parameters on its own connection, the Add methods insert rows in the forms the
 * service reads, and All queries through DataContext. Outbox and NewIn read the JSON lines
 * recorded for pushes and SMS, so a test counts lines first and then reads only those it caused.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ContactInvitation.Tests
{
    /// <summary>
    /// The test database, reached like the service reaches it: through the "DataContext"
    /// connection string and the SQL Server stand-in. Each test starts from db/schema.sql.
    /// </summary>
    static class Db
    {
        public const string MobileKey = "<MOBILE_AES_KEY>";
        static readonly string outbox = Environment.GetEnvironmentVariable("CONTACTINVITATION_OUTBOX") ?? "/tmp/contactinvitation";

        public static void Reset()
        {
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            // Dropping the public schema with cascade removes every table and row, so no test sees
            // data left by another.
            Execute("drop schema public cascade; create schema public;\n" + schema);
        }

        public static int Execute(string sql, params object[] values)
        {
            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind to @p0, @p1 and so on by position; null becomes DBNull.Value,
                    // since a plain null would leave the parameter without a value.
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                con.Open();
                // Returns the affected row count, which the tests use to count matching rows.
                return cmd.ExecuteNonQuery();
            }
        }

        public static string Encrypt(string mobile)
        {
            // The cipher is deterministic, so an encrypted number compares equal to the one stored
            // for the same number.
            return new clsEncryption().AesEncryptString(mobile, MobileKey);
        }

        /// <summary>A member with a device; iPhone models get iOS pushes.</summary>
        public static void AddUser(decimal userID, string mobile, string model)
        {
            Execute("insert into User_Master (UserID, MobileNo, Model, Token, SysName) values (@p0, @p1, @p2, @p3, 'test')",
                userID, Encrypt(mobile), model, "token-" + userID);
        }

        public static void AddContactList(decimal userID, string contactJson, DateTime added)
        {
            // DateAdded is stored as twelve digits, two each for year, month, day, hour, minute
            // and second.
            Execute("insert into Users_Contacts (UserID, ContactJson, SMSText, DateAdded) values (@p0, @p1, 'Join me:{InvitationURL}', @p2)",
                userID, contactJson, added.ToString("yyMMddHHmmss"));
        }

        public static List<T> All<T>(Func<DataContext, IQueryable<T>> set)
        {
            using (var dc = new DataContext())
            {
                return set(dc).ToList();
            }
        }

        public static List<string> Logs()
        {
            return All(dc => dc.MModules_Logs.OrderBy(o => o.ID).Select(o => o.Description));
        }

        /// <summary>Lines an outbox of the SOAP stand-in has now; read again to see what was added.</summary>
        public static List<JObject> Outbox(string name)
        {
            string file = Path.Combine(outbox, name + "_outbox.jsonl");
            return File.Exists(file) ? File.ReadAllLines(file).Select(JObject.Parse).ToList() : new List<JObject>();
        }

        public static List<JObject> NewIn(string name, int before)
        {
            // before is an earlier count; 5 lines then and 7 now gives the last 2.
            return Outbox(name).Skip(before).ToList();
        }
    }
}
