/*
 * A Windows Forms test form runs LINQ queries through a custom SQL query provider and prints the
 * results. The constructor wires one provider over a settings-driven connection into six Northwind
 * query sources, plus a separate provider over an Access file for the DVD source. The button
 * handler starts a test, and Test1 builds a nested projection with correlated order subqueries,
 * then filters, sorts and dumps it.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using LinqToSql;

namespace NorthwindLinqTest
{
public partial class NorthwindLinq : Form
{
	#region Declaration

	private System.ComponentModel.IContainer components;
	private Button btnTest;
	
    /// <summary>
    /// The factory is resolved from the provider invariant name in settings; field initializers run
    /// before the constructor, so the factory and the connection string are ready when the
    /// constructor uses them.
    /// </summary>
    private DbProviderFactory factory = DbProviderFactories.GetFactory(NorthwindLinqTest.Properties.Settings.Default.SQLiteProvider);

    private String connectionString = NorthwindLinqTest.Properties.Settings.Default.Northwind_SQLiteConnectionString;

	private DbConnection connection;
	private QueryProvider provider;
	private SqlSyntaxHelper syntaxHelper = new SQLiteSyntaxHelper();

    private DbConnection favouriteConnection = new System.Data.OleDb.OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=FavouriteDVD.mdb;");
	
	private IQueryable<Customer> customers;
	private IQueryable<Employee> employees;
	private IQueryable<Order> orders;
	private IQueryable<OrderDetail> orderDetails;
	private IQueryable<Product> products;
	private IQueryable<Category> categories;
	
	private IQueryable<FavouriteDVD> favouriteDVDs;

	#endregion
	
    #region Main
	
    public NorthwindLinq()
    {
		InitializeComponent();

        connection = factory.CreateConnection();
		connection.ConnectionString = connectionString;
		
		// Every Northwind source below shares this single provider, so one query can combine them,
		// as Test1 does with customers and orders.
		provider = new LinqToSql.SqlQueryProvider(connection, syntaxHelper);
		
		customers = new LinqToSql.Query<Customer>(provider);
		employees = new LinqToSql.Query<Employee>(provider);
		orders = new LinqToSql.Query<Order>(provider);
		orderDetails = new LinqToSql.Query<OrderDetail>(provider);
		products = new LinqToSql.Query<Product>(provider);
		categories = new LinqToSql.Query<Category>(provider);
		
		// The DVD source gets its own provider, connection and Access syntax helper, independent
		// of the Northwind sources.
		favouriteDVDs = new LinqToSql.Query<FavouriteDVD>(new LinqToSql.SqlQueryProvider(favouriteConnection, new LinqToSql.AccessSyntaxHelper()));
    }

    private void btnTest_Click(object sender, EventArgs e)
    {
        Test34();
    }
    
    #endregion

    #region Tests

    public void Test1()
    {
        String city = "London";
        String country = "Brazil";

        var query =
            from customer in customers
            select new
            {
                Name = customer.ContactName,
                Location = new
                {
                    customer.City,
                    customer.Country,
                    Revenues = new
                    {
                        TotalRevenue =

                            (from order in orders
                            where order.CustomerID == customer.CustomerID
                            select order.OrderDetails.Sum(od => od.UnitPrice * od.Quantity)).Sum(),

                        AverageRevenue =

                            (from order in orders
                            where order.CustomerID == customer.CustomerID
                            select order.OrderDetails.Average(od => od.UnitPrice * od.Quantity)).Average()
                    }
                }
            } into v
            where v.Location.City == city || v.Location.Country == country
            orderby v.Name
            select v;

        // The projection nests Name, Location and Revenues, so a depth of 3 lets the dumper expand
        // the inner objects.
        LinqToSql.ObjectDumper.Write(query, 3);
    }
    #endregion
}
}
