/*
 * Appends timestamped lines to a daily text file in the install folder's Scheduler\Logs directory.
 * The static constructor creates the folder and the file once, when the class is first used, so
 * the file name keeps that day's date for the rest of the process's life.
 */
using Migrattion_Scheduler.Helper;
using System;
using System.IO;

namespace Migrattion_Scheduler.Helper
{
    public static class FileLogger
    {
        private static readonly string FileName;
        private static readonly AppSetting AppSetting;

        static FileLogger()
        {
            AppSetting= new AppSetting();
            string logFolder = AppSetting.GetInstalfolderpath()+ "\\Scheduler\\Logs";
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
            FileName = $"{logFolder}\\{DateTime.Now:dd-MM-yyyy}.txt";

            if (!File.Exists(FileName))
            {
                File.Create(FileName).Dispose();
            }
        }

        public static void WriteToFile(string text)
        {
            // Any write failure is swallowed, so logging never throws to the caller; the appended
            // time uses a 12-hour clock with AM/PM.
            try
            {
                using (var writer = new StreamWriter(FileName, true))
                {
                    writer.WriteLine($"{text}  <{DateTime.Now:dd/MM/yyyy hh:mm:ss tt}>");
                    writer.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
