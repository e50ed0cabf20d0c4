/*
 * Maps the Categories table, keyed by CategoryID, and links each category to the products whose
 * CategoryID matches its own.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace NorthwindLinqTest
{
	[Table(Name = "Categories")]
	public class Category
	{
		[Column(IsPrimaryKey = true)]
		public int CategoryID { get; set; }

		public string CategoryName { get; set; }

		[Association(OtherKey = "CategoryID")]
		public EntitySet<Product> Products { get; set; }
	}
}
