/*
 * Holds one relay server's identity and address, and finds its live connections by filtering
 * netstat -ano output for lines containing the host followed by a colon.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace EvraBex
{
    // Серверы
    // ===================================================================================================
    class RelayNode
    {
        public string Id, Name, Country, Host;
        public int Port = 51820, Api = 51821;
        /// <summary>Строки таблицы соединений (netstat -ano) с адресом этого узла.</summary>
        public IEnumerable<string> ConnectionLines()
        {
            string o;
            try { Catalog.Exec("netstat.exe", "-ano", out o); } catch { return new string[0]; }
            return o.Split('\n').Where(l => l.Contains(" " + Host + ":")).ToList();
        }
        public string Title { get { return Name + (string.IsNullOrEmpty(Country) ? "" : " · " + Country); } }
    }
}
