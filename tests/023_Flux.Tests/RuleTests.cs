using Flux;
using System.Net;
using Xunit;

namespace Flux.Tests
{
	public class RuleTests
	{
		public RuleTests() => Engine.Start();

		[Fact]
		public void Nesting_ArrayNester_FillsTheSheetAtLeastAsWellAsOnePlainArray()
		{
			// 1000 x 500 sheet, part bound 100 x 60, pitch 110 x 70: the plain array holds 9 x 7.
			var nester = new OnePartNester(1000, 500, 100, 60, 110, 70);
			var plain = nester.DoOneArray(false);
			Assert.Equal((9, 7), (plain.Cols, plain.Rows));

			var blocks = nester.DoNesting();

			Assert.True(blocks.Sum(b => b.Cols * b.Rows) >= 63);
			foreach (var b in blocks)
			{
				var (w, h) = b.Rotate ? (70.0, 110.0) : (110.0, 70.0);
				Assert.True(b.Pt.X + b.Cols * w - 10 <= 1000 + 1e-6 && b.Pt.Y + b.Rows * h - 10 <= 500 + 1e-6);
			}
		}

		[Fact]
		public void BendDeduction_StandardCalc_PicksDieWidthForThickness()
		{
			StdBendCalc.It.GetDieVRange(2.0, out var min, out var max);
			Assert.Equal((9, 27), (min, max));

			var v = StdBendCalc.It.SuggestDieWidth(2.0, 2.0, Math.PI / 2);
			Assert.InRange(v, min, max);
		}

		[Fact]
		public void Analytics_WithoutCredentials_SendsNothing()
		{
			HttpListener listener = null;
			var got = false;
			try
			{
				listener = new HttpListener();
				listener.Prefixes.Add("http://localhost:12001/");
				listener.Start();
				listener.BeginGetContext(_ => got = true, null);
			}
			catch (HttpListenerException)
			{
				listener = null;
			}
			try
			{
				ValdanoAnalytics.AppStarted();
				Thread.Sleep(300);
				Assert.False(got);
			}
			finally
			{
				listener?.Close();
			}
		}
	}
}
