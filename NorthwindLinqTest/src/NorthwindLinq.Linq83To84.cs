/*
 * Groups products by their category name and writes, for each category, either the lowest unit
 * price (Linq83) or every product sold at that lowest price (Linq84) through ObjectDumper.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using System.Data.Linq;

using LinqToSql;

namespace NorthwindLinqTest
{
    public partial class NorthwindLinq : Form
    {
        public void Linq83()
        {
            // Each product's category name is taken from the first category with a matching
            // CategoryID, and First throws if there is none. TotalUnitsInStock holds the group's
            // minimum UnitPrice.
            var q = products
                .Select(p => new
                {
                    ProductCategory = categories
                        .Where(c => p.CategoryID == c.CategoryID)
                        .Select(c => c.CategoryName)
                        .First(),
                    p.UnitPrice
                })
                .GroupBy(p => p.ProductCategory)
                .Select(g => new
                {
                    Category = g.Key,
                    TotalUnitsInStock = g.Min(p => p.UnitPrice)
                });

            ObjectDumper.Write(q);
        }

        public void Linq84()
        {
            // The group minimum is compared with every product in the group, so ties are all kept.
            // If two products both cost 10 and that is the lowest price, both are listed.
            var q = products
                .Select(p => new
                {
                    p.ProductID,
                    p.ProductName,
                    ProductCategory = categories
                        .Where(c => p.CategoryID == c.CategoryID)
                        .Select(c => c.CategoryName)
                        .First(),
                    p.UnitPrice,
                    p.UnitsInStock
                })
                .GroupBy(p => p.ProductCategory)
                .Select(g => new
                {
                    Category = g.Key,
                    CheapestProducts = g.Where(a => a.UnitPrice == g.Min(p => p.UnitPrice))
                });

            ObjectDumper.Write(q, 1);
        }
    }
}
