/*
 * Declares plain data holders with public get/set properties and no logic: a per-file log record,
 * a per-file retry record, store settings kept entirely as strings, a wrapper that carries a list
 * of those store records with status and message fields, and a serializable list of line numbers
 * tied to a folder name.
 */
using System;
using System.Collections.Generic;

namespace AlohaWindowsService
{
    class Entities
    {
    }

    public class FileLog
    {
        public DateTime Date { set; get; }
        public string FilePath { set; get; }
        public string status { set; get; }
        public int LineNumber {set;get;}
      
        public string Folder { set; get; }
    }

    public class RetryAttemptFile
    {
        public string File { set; get; }
        /// <summary>
        /// A count. The bool below is a separate flag, and nothing here keeps the two consistent.
        /// </summary>
        public int RetryAttempted { set; get; }
        public bool RetryAttempt { set; get; }
        /// <summary>
        /// A TimeSpan holds a duration or time of day, not a calendar date.
        /// </summary>
        public TimeSpan LastAttempted { set; get; }

        public string folder { set; get; }
    }

    public class Store
    {
        public string StoreNumber { set; get; }

        public string Updatefrequency { set; get; }
        public string awsaccesskeys { set; get; }
        public string AWSSecret { set; get; }
        public string s3bucket { set; get; }
        /// <summary>
        /// Retry counts, flags and dates here are strings, so any numeric or date use needs parsing
        /// by the caller.
        /// </summary>
        public string retry_attampts { set; get; }
        public string AlohaInstallPath { set; get; }

        public string Historicalflag { set; get; }
        public string Filepushflag { set; get; }

        public string Targetlandingpath { set; get; }

        public string aloha_path { set; get; }

        public string SourceURL { set; get; }

        public string Minhistoricaldate { set; get; }
        public string Maxhistoricaldate { set; get; }

        public string Updateschedule { set; get; }

        public string Status { get; set; }
        public string Message { get; set; }
        public string Password { get; set; }

    }

    public class Stores {
        public string Status { get; set; }
        public string message { get; set; }
        public string password { get; set; }
        /// <summary>
        /// Null until assigned, because no default list is created.
        /// </summary>
        public List<Store> store { set; get; }
    }

    /// <summary>
    /// Only this class is marked for runtime serialization. LineNumbers stays null until it is set.
    /// </summary>
    [Serializable]
    public class LineNumberCollection
    {
        public int Id { get; set; }
        public string foldername { get; set; }
        public List<int> LineNumbers { get; set; }
    }
}
