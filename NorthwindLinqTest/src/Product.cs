/*
 * Maps the Products table, keyed by ProductID. CategoryID refers to a category, and the nullable
 * stock counts allow missing values.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace NorthwindLinqTest
{
	[Table(Name = "Products")]
	public class Product
	{
		[Column(IsPrimaryKey = true)]
		public int ProductID { get; set; }

		public string ProductName { get; set; }

		public int CategoryID { get; set; }

		public decimal UnitPrice { get; set; }

		public int? UnitsInStock { get; set; }

		public int? UnitsOnOrder { get; set; }

		public int? ReorderLevel { get; set; }

		public bool Discontinued { get; set; }

		/// <summary>
		/// OrderDetails are matched on their ProductID.
		/// </summary>
		[Association(OtherKey = "ProductID")]
		public EntitySet<OrderDetail> OrderDetails { get; set; }
	}
}
