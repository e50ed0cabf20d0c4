/*
 * Runs independent sample LINQ queries over the form's customer, order, product and category
 * sequences, each method building a projection, lookup or grouping and most printing it with
 * ObjectDumper.
 */
namespace NorthwindLinqTest
{
    using System;
    using System.Linq;
    using System.Windows.Forms;
    using LinqToSql;

    public partial class NorthwindLinq : Form
    {
        public void Linq43()
        {
            // Each customer gets an Orders sequence filtered by matching CustomerID, and a dump
            // depth of 3 lets those nested orders print too.
            var customerOrderGroups =
                (from c in this.customers
                 select new
                 {
                     c.CustomerID,
                     c.CompanyName,
                     Orders =
                         from o in this.orders
                         where o.CustomerID == c.CustomerID
                         select new { o.OrderDate, LineItems = o.OrderDetails.Count() }
                 }).ToArray();

            ObjectDumper.Write(customerOrderGroups, 3);
        }

        public void Linq47()
        {
            // First throws if a product's CategoryID matches no category.
            var productInfos =
                from p in this.products
                select new
                {
                    p.ProductID,
                    p.ProductName,
                    ProductCategory =
                        (from category in this.categories
                         where p.CategoryID == category.CategoryID
                         select category.CategoryName).First(),
                    p.UnitPrice,
                    p.UnitsInStock
                };

            // ToList materializes the projections, so Distinct removes repeated category names in
            // memory.
            var categoryNames = productInfos.ToList().Select(p => p.ProductCategory).Distinct();

            foreach (string s in categoryNames)
            {
            }
        }

        public void Linq58()
        {
            // First throws if no product has ID 12.
            var product12 = (from p in this.products
                             where p.ProductID == 12
                             select p).First();
            ObjectDumper.Write(product12);
        }

        public void Linq62()
        {
            var products =
                from product in this.products
                select product;

            // FirstOrDefault returns null instead of throwing when no product has ID 789.
            var p2 = products.FirstOrDefault(p => p.ProductID == 789);
        }

        public void Linq69()
        {
            var products = from p in this.products select p;

            // Only categories with at least one product whose UnitsInStock is 0 are kept, with all
            // of that category's products.
            var orderGroups =
                from p in products.ToList()
                group p by p.CategoryID
                    into g
                    where g.Any(p => p.UnitsInStock == 0)
                    select new { Category = g.Key, Products = g };

            ObjectDumper.Write(orderGroups, 1);
        }
    }
}
