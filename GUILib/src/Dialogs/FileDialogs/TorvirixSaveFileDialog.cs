/*
 * Wraps a Microsoft.Win32 SaveFileDialog behind ISaveFileDialog, with every property reading and
 * writing straight through to one private dialog instance. Settings therefore persist across
 * ShowDialog calls until Reset. ShowDialog requires an owner window and rewrites the initial
 * directory through UIHelper before showing. Handlers added through AddFileOkHandler accumulate on
 * the same instance.
 */
using GUILib;
using System.Windows;
using System.ComponentModel;
using System.Windows.Interop;
using Microsoft.Win32;
using System.IO;

namespace GUILib.Dialogs.FileDialogs
{
	public class TorvirixSaveFileDialog : ISaveFileDialog
	{
		#region Properties
		public bool AddExtension { get { return __Dialog.AddExtension; } set { __Dialog.AddExtension = value; } }

		public bool CheckFileExists { get { return __Dialog.CheckFileExists; } set { __Dialog.CheckFileExists = value; } }

		public bool CheckPathExists { get { return __Dialog.CheckPathExists; } set { __Dialog.CheckPathExists = value; } }

		public bool ValidateNames { get { return __Dialog.ValidateNames; } set { __Dialog.ValidateNames = value; } }

		public bool OverwritePrompt { get { return __Dialog.OverwritePrompt; } set { __Dialog.OverwritePrompt = value; } }

		public bool CreatePrompt { get { return __Dialog.CreatePrompt; } set { __Dialog.CreatePrompt = value; } }

		public string InitialDirectory { get { return __Dialog.InitialDirectory; } set { __Dialog.InitialDirectory = value; } }

		public string FileName { get { return __Dialog.FileName; } set { __Dialog.FileName = value; } }

		public string[] FileNames => __Dialog.FileNames;

		public string DefaultExt { get { return __Dialog.DefaultExt; } set { __Dialog.DefaultExt = value; } }

		public string Filter { get { return __Dialog.Filter; } set { __Dialog.Filter = value; } }

		public string Title { get { return __Dialog.Title; } set { __Dialog.Title = value; } }

		public object Tag { get { return __Dialog.Tag; } set { __Dialog.Tag = value; } }

		#endregion

		#region Methods

		public override string ToString() => __Dialog.ToString();

		public bool ShowDialog(Window owner)
		{
			Common.Check.NotNull(owner, nameof(owner));

			// Passes the current InitialDirectory through UIHelper.GetValidPathIfEmpty and stores
			// the result back on the dialog before it opens.
			InitialDirectory = UIHelper.GetValidPathIfEmpty(InitialDirectory);

			// The underlying ShowDialog returns bool?. Only an explicit true counts as confirmed,
			// so false and null both become false.
			return __Dialog.ShowDialog(owner) == true;
		}

		public void AddFileOkHandler(CancelEventHandler fileOk)
		{
			Common.Check.NotNull(fileOk, nameof(fileOk));

			// Each call adds another subscription, so a handler added twice runs twice on every
			// FileOk.
			__Dialog.FileOk += fileOk;
		}

		public void Reset() => __Dialog.Reset();

		/// <summary>
		/// SaveFileDialog.OpenFile creates the file named by FileName for writing, so it belongs
		/// after ShowDialog has returned true.
		/// </summary>
		public Stream OpenFile() => __Dialog.OpenFile();

		#endregion

		/// <summary>
		/// Holds all the wrapper's state; the properties keep none of their own.
		/// </summary>
		private readonly SaveFileDialog __Dialog = new SaveFileDialog();
	}
}
