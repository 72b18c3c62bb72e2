using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;

namespace ValmeTec
{
	public partial class App : Application
	{
		/// <summary>
		/// The program's folder, ending in a directory separator.
		/// </summary>
		public string AppDirectory => AppDomain.CurrentDomain.BaseDirectory;

		[DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
		}

		[STAThread]
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public static void Main()
		{
			var app = new App();
			app.InitializeComponent();
			app.Run();
		}
	}
}
