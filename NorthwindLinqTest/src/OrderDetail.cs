/*
 * Maps the OrderDetails table, where OrderID and ProductID together form the key.
 */
using System.Data.Linq.Mapping;

namespace NorthwindLinqTest
{
	[Table(Name = "OrderDetails")]
	public class OrderDetail
	{
		[Column(IsPrimaryKey = true)]
		public int OrderID { get; set; }

		[Column(IsPrimaryKey = true)]
		public int ProductID { get; set; }

		public decimal UnitPrice { get; set; }

		public short Quantity { get; set; }
	}
}
