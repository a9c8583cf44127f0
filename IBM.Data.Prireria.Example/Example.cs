using System;
using System.Data;
using IBM.Data.Prireria;

namespace IBM.Data.Prireria.Example
{
	/// <summary>
	/// The README's example: opens a connection from the connection string it is given, fills a
	/// DataSet through an IfxDataAdapter, and writes a changed row back through the adapter's
	/// update command inside a transaction that it commits.
	/// </summary>
	public static class Example
	{
		public static void Main(string[] args)
		{
			using (IfxConnection connection = new IfxConnection(args[0]))
			{
				connection.Open();
				new IfxCommand("DROP TABLE IF EXISTS example_item", connection).ExecuteNonQuery();
				new IfxCommand("CREATE TABLE example_item (id INT PRIMARY KEY, name VARCHAR(40))", connection).ExecuteNonQuery();
				IfxCommand insert = new IfxCommand("INSERT INTO example_item VALUES (?, ?), (?, ?)", connection);
				foreach (object value in new object[] { 1, "first", 2, "second" })
					insert.Parameters.Add(new IfxParameter { Value = value });
				insert.ExecuteNonQuery();

				IfxDataAdapter adapter = new IfxDataAdapter("SELECT id, name FROM example_item ORDER BY id", connection);
				adapter.UpdateCommand = new IfxCommand("UPDATE example_item SET name = ? WHERE id = ?", connection);
				adapter.UpdateCommand.Parameters.Add(new IfxParameter { SourceColumn = "name" });
				adapter.UpdateCommand.Parameters.Add(new IfxParameter { SourceColumn = "id", SourceVersion = DataRowVersion.Original });

				DataSet data = new DataSet();
				adapter.Fill(data, "example_item");
				data.Tables["example_item"].Rows[0]["name"] = "renamed";

				using (IfxTransaction transaction = connection.BeginTransaction())
				{
					adapter.UpdateCommand.Transaction = transaction;
					Console.WriteLine("rows updated: " + adapter.Update(data, "example_item"));
					transaction.Commit();
				}

				using (IfxDataReader reader = new IfxCommand("SELECT id, name FROM example_item ORDER BY id", connection).ExecuteReader())
				{
					while (reader.Read())
						Console.WriteLine(reader.GetInt32(0) + " " + reader.GetString(1));
				}
			}
		}
	}
}
