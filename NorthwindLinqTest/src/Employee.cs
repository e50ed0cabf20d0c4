/*
 * Maps the Employees table keyed by EmployeeID; ReportsTo is nullable, so a row may hold no value
 * there.
 */
using System.Data.Linq.Mapping;

namespace NorthwindLinqTest
{
	[Table(Name = "Employees")]
	public class Employee
	{
		[Column(IsPrimaryKey = true)]
		public int EmployeeID { get; set; }

		public string LastName { get; set; }

		public string City { get; set; }

		public int? ReportsTo { get; set; }
	}
}
