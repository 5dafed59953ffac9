// 经 SQL Server 替身：Connection、GetSysId、DataReader、DMO，以及各项工作所依赖的改写
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.UI.WebControls;
using PelreTec.Framework;
using PelreTec.SQL;
using Xunit;

/// <summary>
/// Each test creates its own database with Db.Create, so no state is shared between tests.
/// </summary>
public class ServerTests
{
	/// <summary>
	/// id INTEGER PRIMARY KEY is generated on insert, so rows get 1, 2 and so on. total is computed
	/// as qty*price: it can be read but is never written.
	/// </summary>
	private const string Item = "CREATE TABLE item (id INTEGER PRIMARY KEY, name NVARCHAR(50), qty INT, big BIGINT, " +
		"made DATETIME, pic BLOB, price MONEY, total AS (qty*price))";

	[Fact]
	public void ConnectionWritesAndReadsRowsWithTheirTypes()
	{
		Connection c = Db.Conn(Db.Create(Item));
		DateTime made = new DateTime(2026, 3, 5, 6, 7, 8);
		// ExecuteSql returns the number of affected rows: 1 for this insert and 2 for the update
		// that follows, which touches both rows.
		Assert.Equal(1, c.ExecuteSql("INSERT INTO item (name, qty, big, made, pic, price) VALUES ('a', 2, 5000000000, " +
			Connection.FormatData(typeof(DateTime), made) + ", 0x01FF, 1.5)"));
		c.ExecuteSql("INSERT INTO item (name) VALUES ('b')");
		Assert.Equal(2, c.ExecuteSql("UPDATE item SET qty = 4"));

		PelreTec.SQL.DataSet ds = c.DataSet("SELECT * FROM item ORDER BY id");
		// FieldValue returns the stored object, so the types must match: id comes back as int, big
		// as long (5000000000 is beyond int range), made as DateTime and pic as byte[].
		Assert.Equal(1, ds.FieldValue(0, 0, "id"));
		Assert.Equal("a", ds.FieldValue(0, 0, "name"));
		Assert.Equal(5000000000L, ds.FieldValue(0, 0, "big"));
		Assert.Equal(made, ds.FieldValue(0, 0, "made"));
		Assert.Equal(new byte[] { 1, 255 }, ds.FieldValue(0, 0, "pic"));
		// The update set qty to 4, so total = 4 * 1.5 = 6.0.
		Assert.Equal(6.0, ds.FieldValue(0, 0, "total"));

		DataReader dr = c.DataReader("SELECT big, made FROM item WHERE name = 'a'");
		Assert.True(dr.Read());
		Assert.Equal(5000000000L, dr.FieldInt64("big"));
		Assert.Equal(made, dr.FieldDateTime("made"));
		dr.Close();

		// GetDataSet adds a table "names" to the DataSet passed by ref, so TableCount goes from 1
		// to 2.
		c.GetDataSet("SELECT name FROM item", "names", ref ds);
		Assert.Equal(2, ds.TableCount);
		Assert.Equal("b", ds.FieldString("names", 1, "name"));
		// No row has id 99, so RecordValue returns the given default.
		Assert.Equal("none", c.RecordValue("SELECT name FROM item WHERE id = 99", "name", "none"));
		// The computed column total is left out, and names are comma-joined in table order with no
		// spaces. An unknown table gives "".
		Assert.Equal("id,name,qty,big,made,pic,price", c.GetColumnsWithoutComputed("dbo.item"));
		Assert.Equal("", c.GetColumnsWithoutComputed("nothing"));
		Assert.Throws<SqlException>(delegate() { c.ExecuteSql("INSERT INTO nothing VALUES (1)"); });
	}

	[Fact]
	public void GetSysIdHandsOutConsecutiveBlocksUntilNoneAreLeft()
	{
		string db = Db.Create();
		Db.Script(db, Db.Root("PelreTec/sql/get_sysid.sql"));
		Connection c = Db.Conn(db);
		// With last_id at 25, the blocks 1–10 and 11–20 fit, but a block of ten starting at 21
		// would pass 25 and throws. The failed request reserves nothing, so GetSysId(5) still
		// returns 21.
		c.ExecuteSql("UPDATE sys_id SET last_id = 25");
		Assert.Equal(1L, c.GetSysId(10));
		Assert.Equal(11L, c.GetSysId(10));
		Assert.Throws<SunException>(delegate() { c.GetSysId(10); });
		Assert.Equal(21L, c.GetSysId(5));
	}

	[Fact]
	public void DataReaderMapsNullsReadsBitmapsAndFillsLists()
	{
		// A 3x2 PNG stored in pic lets FieldBitmap be checked by decoding it back to width 3.
		Bitmap bmp = new Bitmap(3, 2);
		MemoryStream png = new MemoryStream();
		bmp.Save(png, ImageFormat.Png);
		Connection c = Db.Conn(Db.Create(Item));
		c.ExecuteSql("INSERT INTO item (name, pic) VALUES ('p', " + Connection.FormatData(typeof(byte[]), png.ToArray()) + ")");
		c.ExecuteSql("INSERT INTO item (name) VALUES (NULL)");

		DataReader dr = c.DataReader("SELECT * FROM item ORDER BY id");
		Assert.True(dr.Read());
		Assert.Equal(3, dr.FieldBitmap("pic").Width);
		Assert.True(dr.Read());
		// The typed getters map NULL as follows: int gives 0, string gives "", DateTime gives the
		// current time (checked within 5 seconds), and a bitmap gives null.
		Assert.Equal(0, dr.FieldInt32("qty"));
		Assert.Equal("", dr.FieldString("name"));
		Assert.True((DateTime.Now - dr.FieldDateTime("made")).TotalSeconds < 5);
		Assert.Null(dr.FieldBitmap("pic"));
		dr.Close();

		DropDownList list = new DropDownList();
		// Fill puts the given text first with an empty value and then one item per row, with text
		// from name and value from id. It returns the item count: 2 rows plus 1 gives 3.
		Assert.Equal(3, c.DataReader("SELECT id, name FROM item ORDER BY id").Fill("id", "name", "", ref list, "全部"));
		Assert.Equal("p", list.Items[1].Text);
		Assert.Equal("1", list.Items[1].Value);
		Assert.Equal("", list.Items[0].Value);
	}

	[Fact]
	public void DmoListsServersDatabasesTablesKeysAndOrder()
	{
		// orders is created before customer even though it references customer, so creation order
		// differs from dependency order.
		string db = Db.Create(
			"CREATE TABLE orders (oid INTEGER PRIMARY KEY, cid INT REFERENCES customer(cid))",
			"CREATE TABLE line (oid INT REFERENCES orders(oid), no INT, PRIMARY KEY (oid, no))",
			"CREATE TABLE customer (cid INTEGER PRIMARY KEY, name TEXT)",
			"CREATE TABLE note (text TEXT)");
		Assert.Contains(Db.Server, DMO.dmo.GetAvailableServers().ToArray());
		// Selects the database that DMO.dmo uses for the table-level calls below.
		Db.Use(db);
		Assert.Contains(db, DMO.dmo.GetDatabases().ToArray());
		Assert.Contains("stand-in", DMO.dmo.Version());

		// GetTables(true) lists user tables only, while false also lists system tables such as
		// sysprocedures. The result is sorted because its order is not asserted.
		ArrayList user = DMO.dmo.GetTables(true);
		user.Sort();
		Assert.Equal(new object[] { "customer", "line", "note", "orders" }, user.ToArray());
		Assert.Contains("sysprocedures", DMO.dmo.GetTables(false).ToArray());

		// A single integer primary key is reported as the identity column. line's composite key
		// gives "" here, yet GetTableKeyColumns still lists oid and no in key order.
		Assert.Equal("oid", DMO.dmo.GetIdentityColumn("orders"));
		Assert.Equal("", DMO.dmo.GetIdentityColumn("line"));
		Assert.Equal(new object[] { "oid", "no" }, DMO.dmo.GetTableKeyColumns("line").ToArray());
		Assert.Empty(DMO.dmo.GetTableKeyColumns("note"));

		// Each table is placed after the tables it references: customer, then orders, then line.
		// note, which references nothing, ends up last.
		ArrayList order = DMO.dmo.ReorderTablesByDepends(new ArrayList(new string[] { "line", "note", "orders", "customer" }));
		Assert.Equal(new object[] { "customer", "orders", "line", "note" }, order.ToArray());

		string file;
		int size;
		// LogGetSize returns true with the database's -wal file and a positive size.
		Assert.True(DMO.dmo.LogGetSize(out file, out size));
		Assert.EndsWith(db + ".db-wal", file);
		Assert.True(size > 0);
	}

	[Fact]
	public void TextBytesIdentityAndForeignKeysBehaveAsOnSqlServer()
	{
		Connection c = Db.Conn(Db.Create(Item, "CREATE TABLE child (id INT, item_id INT REFERENCES item(id))"));
		string text = "it's\r\nline 2\nline 3";
		byte[] bin = { 0, 10, 255 };
		c.ExecuteSql("INSERT INTO item (name, pic) VALUES (" + Connection.FormatData(typeof(string), text) + ", " +
			Connection.FormatData(typeof(byte[]), bin) + ")");
		// The quote and both kinds of line break survive the CHAR concatenation that FormatData
		// builds.
		Assert.Equal(text, c.RecordValue("SELECT name FROM item", "name", null));
		Assert.Equal(bin, c.RecordValue("SELECT pic FROM item", "pic", null));

		// An explicit value for the identity column fails with 544 until IDENTITY_INSERT is on for
		// that table. The bracketed name and the dbo.-prefixed name refer to the same table.
		SqlException e = Assert.Throws<SqlException>(delegate() { c.ExecuteSql("INSERT INTO [item] ([id], [name]) VALUES (7, 'x')"); });
		Assert.Equal(544, e.Number);
		c.ExecuteSql("SET IDENTITY_INSERT [dbo].[item] ON");
		Assert.Equal(1, c.ExecuteSql("INSERT INTO [item] ([id], [name]) VALUES (7, 'x')"));
		// child has no identity column, so turning IDENTITY_INSERT on for it fails with 8107.
		Assert.Equal(8107, Assert.Throws<SqlException>(delegate() { c.ExecuteSql("SET IDENTITY_INSERT child ON"); }).Number);
		c.ExecuteSql("SET IDENTITY_INSERT [item] OFF");

		// The foreign key refuses item_id 99, which has no item row, and accepts 7, the row
		// inserted above.
		Assert.Throws<SqlException>(delegate() { c.ExecuteSql("INSERT INTO child (id, item_id) VALUES (1, 99)"); });
		Assert.Equal(1, c.ExecuteSql("INSERT INTO child (id, item_id) VALUES (1, 7)"));
	}
}
