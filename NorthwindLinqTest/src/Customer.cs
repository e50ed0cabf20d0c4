/*
 * Maps the Customers table, keyed by the string CustomerID, with contact and address columns; the
 * Orders association pairs each customer with the orders whose CustomerID equals its own.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace NorthwindLinqTest
{
	[Table(Name = "Customers")]
	public class Customer
	{
		[Column(IsPrimaryKey = true)]
		public string CustomerID { get; set; }

		public string CompanyName { get; set; }

		public string ContactName { get; set; }

		public string ContactTitle { get; set; }

		public string City { get; set; }

		public string Region { get; set; }

		public string Country { get; set; }

		[Association(OtherKey = "CustomerID")]
		public EntitySet<Order> Orders { get; set; }
	}
}
