using System;
using Norvivia.Common;
using Norvivia.Logging;

namespace Norvivia.Example
{
    /// <summary>
    /// Uses the library the way a program does: settings, logging, an embedded resource and one
    /// stored procedure through SqlHelper.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine($"Greeting: {Config.Get("Greeting")}");
            var runs = int.Parse(Config.Get("RunCount", "0")) + 1;
            Config.Set("RunCount", runs.ToString());
            Console.WriteLine($"RunCount saved: {Config.Get("RunCount")}");

            Log.Info("Example started");
            Log.CreateLogger("Example.Data").DataTrace("out", new byte[] { 0x01, 0xAB });

            Console.WriteLine(ResourceHelper.GetTextFromResource("Norvivia.Example.Welcome.txt").Trim());

            using (var sql = new SqlHelper("sample_Rows"))
            {
                sql.AddParam("Count", 3);
                sql.ExecuteReader();
                while (sql.Read())
                    Console.WriteLine($"Row N = {sql.GetInt32("N")}");
            }
        }
    }
}
