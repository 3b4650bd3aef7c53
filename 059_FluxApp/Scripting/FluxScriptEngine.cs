using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Flux.UI
{
	/// <summary>
	/// Runs C# scripts against the Flux engine and API: one submission at a time, each continuing
	/// the state of the previous one. Run reads submissions from the shell until it ends.
	/// </summary>
	public class FluxScriptEngine
	{
		readonly IScriptShell mShell;
		readonly ScriptOptions mOptions;
		ScriptState<object> mState;

		public FluxScriptEngine(IScriptShell shell, byte[] apiRawBytes = null)
		{
			mShell = shell ?? new ConsoleScriptShell();
			mOptions = ScriptOptions.Default
				.AddReferences(typeof(FX).Assembly, typeof(BA).Assembly, typeof(Flux.API.Library).Assembly)
				.AddImports("System", "System.IO", "System.Linq", "System.Collections.Generic", "Flux");
			if (apiRawBytes != null)
				mOptions = mOptions.AddReferences(Microsoft.CodeAnalysis.MetadataReference.CreateFromImage(apiRawBytes));
		}


		/// <summary>Run one submission; its result (if any) is written to the shell. False on a compile or run error.</summary>
		public bool RunSubmission(string code)
		{
			try
			{
				mState = mState == null
					? CSharpScript.RunAsync(code, mOptions).GetAwaiter().GetResult()
					: mState.ContinueWithAsync(code, mOptions).GetAwaiter().GetResult();
				if (mState.ReturnValue != null)
					mShell.WriteLine(mState.ReturnValue.ToString());
				return true;
			}
			catch (CompilationErrorException ex)
			{
				mShell.Color = ConsoleColor.Red;
				foreach (var d in ex.Diagnostics)
					mShell.WriteLine(d.ToString());
				mShell.ResetColor();
				return false;
			}
			catch (Exception ex)
			{
				mShell.Color = ConsoleColor.Red;
				mShell.WriteLine(ex.GetBaseException().Message);
				mShell.ResetColor();
				return false;
			}
		}

		/// <summary>Read submissions from the shell and run them until it has no more input.</summary>
		public void Run()
		{
			mShell.Title = "Flux script";
			while (true)
			{
				mShell.Write("> ");
				string line = mShell.ReadLine();
				if (line == null)
					break;
				if (!line.IsBlank())
					RunSubmission(line);
			}
		}
	}

	/// <summary>A shell without input or output: the script's own side effects are all it does.</summary>
	public class NullScriptShell : IScriptShell
	{
		public ConsoleColor Color { set { } }
		public string ReadLine() => null;
		public void ResetColor() { }
		public string Title { set { } }
		public void Write(string text) { }
		public void WriteLine(string text) { }
	}

	/// <summary>The process console as a script shell.</summary>
	public class ConsoleScriptShell : IScriptShell
	{
		public ConsoleColor Color { set => Console.ForegroundColor = value; }
		public string ReadLine() => Console.ReadLine();
		public void ResetColor() => Console.ResetColor();
		public string Title { set { try { Console.Title = value; } catch (Exception) { } } }
		public void Write(string text) => Console.Write(text);
		public void WriteLine(string text) => Console.WriteLine(text);
	}
}
