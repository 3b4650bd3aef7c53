using System.IO;
using System.Linq;
using System.Text;
using Lst.Access;
using Lst.Model;
using Lst.Persistency;
using Xunit;

namespace Lst.Tests {
	public class LstTests {
		const string Sample =
			"BD\nSET_METRIC\nC comment\nBEGIN_SHEET\nZA,MM,2\n" +
			"MM,AT,1,10,1,1,,'Name',,'',T\nMM,AT,1,20,1,1,,'Thickness',,'in',Z\n" +
			"ZA,DA,1\nDA,'Pla'\n-'te',\n*2\nSTART_TEXT\nhello\nSTOP_TEXT\nENDE_SHEET\nED\n";

		static TcFile Read(string text) {
			var reader = new TcReader(new MemoryStream(Encoding.UTF8.GetBytes(text)), Encoding.UTF8);
			reader.Read();
			return reader.File;
		}

		[Fact]
		public void ReadJoinsContinuationAndFieldLinesAndAttachment() {
			var table = Read(Sample).Tables[0];
			var row = table.DataSets[0];
			Assert.Equal("SHEET", table.Name);
			Assert.Equal(new[] { "Plate", "2" }, row.Values);
			Assert.Equal("hello", ((TcTextAttachment)row.Attachment).Text.Trim());
		}

		[Fact]
		public void RowWithWrongFieldCountIsRefusedWithItsLine() {
			var ex = Assert.Throws<TcReadException>(() => Read(Sample.Replace("*2\n", "*2,3\n")));
			Assert.Contains("line", ex.Message);
		}

		[Fact]
		public void WriteWrapsLongRowsAndReadsBack() {
			var file = Read(Sample);
			file.Tables[0].DataSets[0].Values[0] = new string('x', 90);
			var text = new StringWriter();
			new TcWriter(text).Write(file);
			Assert.Contains(text.ToString().Split('\n'), l => l.StartsWith("*"));
			var back = Read(text.ToString());
			Assert.Equal(file.Tables[0].DataSets[0].Values, back.Tables[0].DataSets[0].Values);
		}

		[Fact]
		public void TypedLookupConvertsUnits() {
			var row = new TcFileAccessor(Read(Sample))["SHEET"].DataSets[0];
			Assert.True(row.TryGetMillimeterById(20, out var mm));
			Assert.Equal(50.8, mm, 6);
			Assert.False(row.TryGetIntById(99, out _));
		}

		[Fact]
		public void InsertColumnKeepsIdsSortedAndPadsRows() {
			var table = Read(Sample).Tables[0];
			var idx = table.InsertColumn(new TcColumnDescription { ID = 15, Name = "Grade" }, "S235");
			Assert.Equal(1, idx);
			Assert.Equal(new[] { 10, 15, 20 }, table.ColumDescriptions.Select(c => c.ID));
			Assert.Equal(new[] { "Plate", "S235", "2" }, table.DataSets[0].Values);
			Assert.Equal(1, table.InsertColumnIfMissing(new TcColumnDescription { ID = 15 }, "x"));
			Assert.Equal(3, table.DataSets[0].Values.Count);
		}
	}
}
