/*
 * Maps the Orders table with OrderID as its key. Date and freight columns are nullable, so they
 * can hold missing values.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace NorthwindLinqTest
{
	[Table(Name = "Orders")]
	public class Order
	{
		[Column(IsPrimaryKey = true)]
		public int OrderID { get; set; }

		public string CustomerID { get; set; }

		public DateTime? OrderDate { get; set; }

		public DateTime? RequiredDate { get; set; }

		public DateTime? ShippedDate { get; set; }

		public decimal? Freight { get; set; }

		public string ShipCity { get; set; }

		/// <summary>
		/// OtherKey links these details by their OrderID.
		/// </summary>
		[Association(OtherKey = "OrderID")]
		public EntitySet<OrderDetail> OrderDetails { get; set; }
	}
}
