using System.Web.Script.Serialization;

namespace EvraBex
{
    // Серверы
    // ===================================================================================================
    class RelayNode
    {
        public string Id, Name, Country, Host;
        public int Port = 51820, Api = 51821;
        /// <summary>
        /// The separator is left out when Country is empty.
        /// </summary>
        public string Title { get { return Name + (string.IsNullOrEmpty(Country) ? "" : " · " + Country); } }
    }
}
