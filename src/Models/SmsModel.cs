/*
 * Data shapes for one SMS send: a request with a header, a list of text/number pairs, an encoding
 * defaulting to "TR" and iysfilter defaulting to "0", plus response and result types.
 */
using System.Collections.Generic;

namespace QuantumErpServisi.Models
{
    public class CustomerResponse
    {
        public bool Success { get; set; }
        public string ResponseMessage { get; set; }

        public string Message { get; set; }


    }

    public class SmsMessage
    {
        public string msg { get; set; }
        public string no { get; set; }
    }

    public class SmsRequest
    {
        public string msgheader { get; set; }
        public List<SmsMessage> messages { get; set; }
        /// <summary>
        /// These defaults apply whenever callers leave the fields unset.
        /// </summary>
        public string encoding { get; set; } = "TR";
        public string iysfilter { get; set; } = "0";
    }

    public class SmsResponse
    {
        public string code { get; set; }
        public string jobid { get; set; }
        public string description { get; set; }
    }

}
