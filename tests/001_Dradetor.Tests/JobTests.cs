using System;
using System.IO;
using System.Linq;
using System.Text;
using Aegis;
using Dradetor;
using Dradetor.ICode;
using Dradetor.Tools;
using Xunit;

namespace Dradetor.Tests
{
	public class JobTests
	{
		static JobTests() { PX.Init(); }

		/// <summary>NC parsing: a machine-code file is read record by record, a corner taking the point of the cut before it.</summary>
		[Fact]
		public void NC_CodeBlockReadsTheRecords()
		{
			var file = Path.Combine(Path.GetTempPath(), "nc_" + Guid.NewGuid().ToString("N") + ".ic");
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			void Rec(ICRec.ECode code, Action<BinaryWriter> body)
			{
				var b = new MemoryStream();
				body(new BinaryWriter(b));
				w.Write((short)code);
				w.Write((short)b.Length);
				w.Write(b.ToArray());
			}
			Rec(ICRec.ECode.IC_ICVERSION, b => b.Write((ushort)3));
			Rec(ICRec.ECode.IC_PARTNAME, b => b.Write(Encoding.ASCII.GetBytes("Bracket")));
			Rec(ICRec.ECode.IC_PIERCE, b => { b.Write(5.0); b.Write(5.0); b.Write((short)1); b.Write((short)0); b.Write((short)0); b.Write(0); });
			Rec(ICRec.ECode.IC_CUTTO, b => { b.Write((short)0); b.Write(10.0); b.Write(false); b.Write(false); b.Write(15.0); b.Write(5.0); b.Write(0.0); b.Write(0.0); });
			Rec(ICRec.ECode.IC_CORNER, b => b.Write((short)2));
			Rec((ICRec.ECode)9999, b => b.Write(0L));
			w.Write((short)ICRec.ECode.IC_END);
			File.WriteAllBytes(file, ms.ToArray());
			try
			{
				var recs = CodeBlock.Load(file).ToList();
				Assert.Equal(6, recs.Count);
				Assert.Equal("Bracket", ((CodeVar<string>)recs[1]).Value);
				var cut = (CutTo)recs[3];
				Assert.Equal(15.0, cut.Pt2.X);
				Assert.Null(cut.PartName);
				var corner = (CornerType)recs[4];
				Assert.Equal(cut.Pt2, corner.Pt);
				Assert.Equal(2, corner.Type);
				Assert.Equal(8, ((UnknownRecord)recs[5]).Bytes);
			}
			finally { File.Delete(file); }
		}

		/// <summary>Workflow: an automatic transition takes an item from its own state to the transition's target.</summary>
		[Fact]
		public void Workflow_AppliesTheTransitionToTheItem()
		{
			var item = new Item { StateID = S.ReadyToCut };
			Assert.True(T.CompleteLayout.CanApply(item));
			Assert.True(T.CompleteLayout.Apply(item, silent: true));
			Assert.Equal(S.MarkedCompleted, item.StateID);
			Assert.Equal(S.ReadyToCut, item.From);
		}

		/// <summary>Permissions: a role grants its permits only to an active user.</summary>
		[Fact]
		public void Permissions_FollowTheRoles()
		{
			var op = new User { Roles = ERole.Operator };
			Assert.True(op.CheckPermissions(EPermit.RunMachine));
			Assert.False(op.CheckPermissions(EPermit.EditFactoryData));
			Assert.False(new User { Roles = ERole.Inspection }.CheckPermissions(EPermit.EditJob));
			Assert.False(new User { Roles = ERole.SysAdmin, Active = false }.CheckPermissions(EPermit.RunMachine));
			// Without the server there are no users to log in as, so nobody holds a permit.
			Assert.False(DB.Login("admin", "admin"));
			Assert.Null(DB.User);
			Assert.False(EPermit.EditDoc.CheckPermissions());
		}

		/// <summary>Localisation: without a language table a name is shown as its words.</summary>
		[Fact]
		public void XLator_WithoutTablesShowsTheWords()
		{
			Assert.Null("T.Delete.Prompt".EnglishName());
			Assert.Equal("Export Part Outputs", T.ExportPartOutputs.XL());
		}

		/// <summary>Drawings: a compressed drawing stream (Lego header around zlib) reads back as the drawing bytes.</summary>
		[Fact]
		public void Drawing_LegoStreamDecodes()
		{
			var mmf = Enumerable.Range(0, 3000).Select(i => (byte)(i % 7)).ToArray();
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write(998215846);
			w.Write(0);
			w.Write((byte)0x78);
			w.Write((byte)0x9C);
			using (var z = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true))
				z.Write(mmf, 0, mmf.Length);
			ms.Position = 0;
			var back = new MemoryStream();
			new LegoDecode(ms).CopyTo(back);
			Assert.Equal(mmf, back.ToArray());
			Assert.Throws<IOException>(() => new LegoDecode(new MemoryStream(new byte[16])));
		}

		/// <summary>Nesting: stock sheets become nest sheets per material and size, only for materials a machine cuts.</summary>
		[Fact]
		public void Nesting_SheetsForTheMachinesMaterials()
		{
			var sheets = new[]
			{
				new Sheet { RM = "S235-2", Material = "S235", Thickness = 2, Width = 3000, Height = 1500, Qty = 4 },
				new Sheet { RM = "S235-2", Material = "S235", Thickness = 2, Width = 3000, Height = 1500, Qty = 1 },
				new Sheet { RM = "AL-3", Material = "AL", Thickness = 3, Width = 2000, Height = 1000, Qty = 2 },
			};
			// The nesting runs reach the sheets through the library's internal nesting extensions.
			var get = typeof(Nesting.Nest).Assembly.GetType("Dradetor.Nesting.NestExtenstions").GetMethod("GetNestSheets");
			System.Collections.Generic.List<Nesting.NestSheet> For(System.Collections.Generic.Dictionary<string, CutMachine> map)
				=> (System.Collections.Generic.List<Nesting.NestSheet>)get.Invoke(null, new object[] { sheets, map });
			var nest = For(new System.Collections.Generic.Dictionary<string, CutMachine> { ["S235-2"] = null });
			Assert.Equal(2, nest.Count);
			Assert.All(nest, n => Assert.Equal("S235-2", n.RM));
			Assert.Equal(new[] { 0, 1 }, nest.Select(n => n.SubSheetID));
			Assert.True(nest[1].Height > nest[0].Height);
			Assert.Equal(3, For(null).Count);
		}

		/// <summary>Local document store: a revision's folder is laid out from the document id.</summary>
		[Fact]
		public void LocalStore_RevisionFolders()
		{
			var root = Path.Combine(Path.GetTempPath(), "vfs_" + Guid.NewGuid().ToString("N"));
			try
			{
				var vfs = new VFS(root);
				var dir = vfs.GetRevisionDir((Id)0x12345, 10, true);
				Assert.Equal(root + "\\0\\48\\345\\A", dir);
				Assert.True(Directory.Exists(Path.Combine(root, "0", "48", "345", "A")));
				Assert.EndsWith("\\_", vfs.GetRevisionDir((Id)0x12345, 0, false));
			}
			finally { Directory.Delete(root, true); }
		}

		/// <summary>NC delivery: the code-sender tool is pinged for its context, then sends the program with it.</summary>
		[Fact]
		public void NCDelivery_CodeSenderSendsTheProgram()
		{
			var dir = Path.Combine(Path.GetTempPath(), "send_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				// A machine's code sender, written for this shell: it answers Version, Ping and CodeSend.
				var tool = Path.Combine(dir, "Sender.Cmd.exe");
				File.WriteAllText(tool, "#!/bin/sh\ncase \"$1\" in\n" +
					"Version) echo 1.5; echo CodeSend=nc; exit 0;;\n" +
					"Ping) echo SenderMachine=M1; exit 0;;\n" +
					"CodeSend) [ \"$SenderMachine\" = M1 ] || exit 13; cp \"$2\" \"" + dir + "/sent.nc\"; exit 0;;\n" +
					"*) exit 3;;\nesac\n");
				System.Diagnostics.Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit(5000);
				var nc = Path.Combine(dir, "L1001.nc");
				File.WriteAllText(nc, "%\nO1001\nM30\n");
				var cmd = new Applets.Cmd(tool);
				Assert.True(cmd.CanDo(CmdOp.CodeSend, nc));
				Assert.True(cmd.Do(CmdOp.CodeSend, nc));
				Assert.Equal(File.ReadAllText(nc), File.ReadAllText(Path.Combine(dir, "sent.nc")));
				Assert.False(cmd.Do(CmdOp.AutoTool, nc));
				Assert.Equal(CmdCode.UnsupportedCommand, Applets.Cmd.GetStatus().Code);
			}
			finally { Directory.Delete(dir, true); }
		}

		/// <summary>Bend outputs: an export whose output folder cannot be made reports that it failed.</summary>
		[Fact]
		public void ExportBendTooling_WhenTheOutputFolderCannotBeMade_ReturnsFalse()
		{
			var blocker = Path.Combine(Path.GetTempPath(), "bendout_" + Guid.NewGuid().ToString("N"));
			File.WriteAllText(blocker, "");
			try
			{
				var bmc = new BendMachine(7, "Press") { OutPath = Path.Combine(blocker, "bend") };
				var tooling = new BendTooling { MachineID = 7, Status = St.OK };
				var set = new BendSettings(new DradetorTests.Site()) { SaveBendFX = true };
				Assert.False(new Part { Name = "Bracket" }.ExportBendTooling(new Flux.API.Part(), bmc, tooling, set));
			}
			finally { File.Delete(blocker); }
		}

		class Item : IWorkItem
		{
			public S StateID { get; set; }
			public S From;
			public E ErrorCode { get; set; }
			public bool CheckedOut => false;
			public Id ID => default;
			public P ProfileID => P.Lyt;
			public bool CanApplyTransition(TArgs args) => true;
			public void SetFlag(EFlag flags, bool value) { }
			public bool SetState(S to, E error, S from = (S)(-1)) { From = from; StateID = to; ErrorCode = error; return true; }
		}
	}
}
