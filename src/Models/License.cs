/*
 * Plain result holder for a licence check: status, count, error text and expiry date.
 */
using System;

namespace TelnoLio.IKS.Models
{
    public class License
    {
        public bool Status { get; set; }

        public int Count { get; set; }

        public string Error { get; set; }

        public DateTime ExpirationDate { get; set; }
    }
}
