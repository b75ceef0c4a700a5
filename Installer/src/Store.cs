/*
 * Data contracts for the store-list reply, filled by DataContractJsonSerializer. Their property
 * names must match the JSON keys exactly, including casing. Stores wraps the reply's status,
 * message, encrypted password and list of Store entries.
 */
using System.Collections.Generic;

namespace Installer
{
    public class Store
    {

        public string StoreNumber { get; set; }
        public string Updatefrequency { get; set; }
        public string awsaccesskeys { get; set; }
        public string AWSSecret { get; set; }
        public string s3bucket { get; set; }
        public string retry_attampts { get; set; }
        public string AlohaInstallPath { get; set; }
        public string Historicalflag { get; set; }
        public string Filepushflag { get; set; }
        public string Targetlandingpath { get; set; }
        public string aloha_path { get; set; }
        public string SourceURL { get; set; }
        public string Minhistoricaldate { get; set; }
        public string Maxhistoricaldate { get; set; }
        public string Updateschedule { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string Password { get; set; }
    }
    /// <summary>
    /// Install reads only store and password from this type. A missing or empty store list triggers
    /// the single password retry.
    /// </summary>
    public class Stores
    {
        public string Status { get; set; }
        public string message { get; set; }
        public string password { get; set; }
        public List<Store> store { get; set; }
    }
}
