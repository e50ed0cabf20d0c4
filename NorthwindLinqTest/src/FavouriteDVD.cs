using System.Data.Linq.Mapping;

namespace NorthwindLinqTest
{
	/// <summary>
	/// A customer's favourite films, kept in the FavouriteDVD Access database.
	/// </summary>
	[Table(Name = "FavouriteDVD")]
	public class FavouriteDVD
	{
		[Column(IsPrimaryKey = true)]
		public string CustomerID { get; set; }

		[Column(IsPrimaryKey = true)]
		public string DVDTitle { get; set; }

		public string Director { get; set; }
	}
}
