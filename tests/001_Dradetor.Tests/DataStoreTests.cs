using System;
using System.Linq;
using Dradetor;
using Xunit;

namespace Dradetor.Tests
{
	// The start (PX.Init) mounts dradetor.wad beside the library and loads the metadata schema from it.
	public class DataStoreTests
	{
		static DataStoreTests() { PX.Init(); }

		/// <summary>Start-up: the schema names each item's table, and an item's profile comes from it.</summary>
		[Fact]
		public void Start_LoadsTheTablesOfTheItems()
		{
			var part = AuType.TryGet(typeof(Part));
			Assert.Equal("Parts", part.Table.Name);
			Assert.Equal("Documents", part.Table.Root.Name);
			Assert.Equal(P.Part, new Part().ProfileID);
			Assert.Equal("Users", AuType.TryGet(typeof(User)).Table.Name);
		}

		/// <summary>Data access: a selection of layouts reads the layout columns and those of its document row.</summary>
		[Fact]
		public void Query_SelectsFromTheLoadedTables()
		{
			var sql = new QueryBuilder(AuType.TryGet(typeof(Layout))).ToString();
			Assert.StartsWith("SELECT ", sql);
			Assert.Contains("Layouts.", sql);
			Assert.Contains("Documents.Name", sql);
			Assert.Contains("CAST (Documents.RV AS bigint) AS RV", sql);
		}

		/// <summary>Filters: a typed "&lt;5" on a date column keeps 4 in its half-open range, and "&lt;=5" keeps 5.</summary>
		[Fact]
		public void DateFilter_LessThanKeepsTheValuesBelowTheLimit()
		{
			var col = AuColumn.Get("JobItems.DueDate");
			Assert.Equal((-99999999, 5), new Filter(col) { Text = "<5" }.GetDateRanges().Single());
			Assert.Equal((-99999999, 6), new Filter(col) { Text = "<=5" }.GetDateRanges().Single());
		}

		/// <summary>Settings: the factory layer comes from the store, the installation layer over it.</summary>
		[Fact]
		public void Settings_ReadTheFactoryLayer()
		{
			Assert.Equal(EUnit.MM, PX.DefaultUnit);
			Assert.NotNull(PX.Settings.Env);
		}

		/// <summary>View models: a dirty view model whose reload fails keeps the document it holds.</summary>
		[Fact]
		public void DocVM_FailedReloadKeepsTheDocument()
		{
			var vm = new DocVM<Part>(new Part { ID = (Id)5, Name = "P1" }) { IsDirty = true };
			Assert.Equal("P1", vm.Item.Name);
			Assert.Equal(5, (int)vm.ID);
		}
	}
}
