/*
 * Main window of a tool that takes a folder of .docx documents, lets the user choose which are
 * used, their order, their abbreviations and their common points, then runs a cancellable
 * alignment that builds a web app served over HTTP. Each list box item carries its Document in
 * Tag, and the handlers read and write those Documents directly, so list order and
 * Workspace.DocumentsOrder must move together. The first enabled document in list order is kept as
 * master after every change to use or order. Progress from the alignment task reaches the list
 * through ListBoxItemsById, and a successful, uncancelled run saves the workspace.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using Controls = System.Windows.Controls;
using Serilog;

using ParallelReader.Lib;
using ParallelReader.Lib.Components;
using System.IO;
using System.Diagnostics;
using System.Windows.Controls;

namespace ParallelReader {
	public partial class MainWindow : Window {
		public Workspace Workspace;
		/// <summary>
		/// Holds the six point checkboxes in order; a box's position here is the index it uses into
		/// Workspace.AllCommonPoints.
		/// </summary>
		public List<Controls.CheckBox> CommonPointsCheckboxes;
		public HttpService HttpService;
		/// <summary>
		/// Keyed by document name; rebuilt on each folder choice and read by the progress callback
		/// to find a document's item.
		/// </summary>
		public Dictionary<string, Controls.ListBoxItem> ListBoxItemsById;
		double _progressValue = 0;
		/// <summary>
		/// Non-null only while an alignment runs; AlignButton_Click uses it to decide between
		/// starting and cancelling.
		/// </summary>
		Task<string> _task;
		/// <summary>
		/// Created per run and still read after the run ends, to tell a cancelled run from a
		/// finished one.
		/// </summary>
		CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Chooses between the two label wordings toggled by a double-click on the window
		/// background.
		/// </summary>
		bool _evaluateLabels;

		public MainWindow() {
			InitializeComponent();
			this.cmdSave.Visibility = Visibility.Hidden;

			var assemblyDirectory = AssemblyDirectory();
			// A build output folder ending in "netcoreapp3.1" means a development run, so the base
			// directory is four levels up; otherwise it is the assembly folder itself.
			bool isDevMode = assemblyDirectory.EndsWith("netcoreapp3.1");
			string pathOfExe = isDevMode
				? Path.Combine(assemblyDirectory, "..\\..\\..\\..")
				: Path.Combine(assemblyDirectory, ".");
			string path = Path.GetFullPath(pathOfExe);
			Constants constants;
			// Both failure branches show a message and rethrow, so the window is never built
			// without constants.
			try {
				constants = new Constants(path);
			} catch (FileNotFoundException) {
				MessageBox.Show(
					$"Nenalezen očekávaný soubor v adresáři:\n{path}\n\n" +
					$"Cesta k aplikaci je:\n{assemblyDirectory}"
				);
				throw;
			} catch (Exception ex) {
				MessageBox.Show($"Nepodařilo se načíst soubor {Constants.SharedJsPath}.\n\n" +
					$"{ex}\n{ex.StackTrace}");
				throw;
			}

			CommonPointsCheckboxes = new List<Controls.CheckBox>() { chkCommonPoint1, chkCommonPoint2, chkCommonPoint3, chkCommonPoint4, chkCommonPoint5, chkCommonPoint6 };

			chkDocumentUsed.IsEnabled = false;
			txtAbbreviation.IsEnabled = false;
			AlignButton.IsEnabled = false;
			cmdOpen.IsEnabled = false;

			if (constants != null) {
				// Checkbox i is labelled from entry i as its "number" value, ". " and its key,
				// e.g. number 2 with key K gives "2. K"; fewer than six entries throws here.
				var list = new List<KeyValuePair<string, Dictionary<string, object>>>(constants.SyncPointsProperties);

				for (int index = 0; index < CommonPointsCheckboxes.Count; index++) {
					var cb = CommonPointsCheckboxes[index];
					cb.IsEnabled = false;
					cb.Content = list[index].Value["number"]?.ToString() + ". " + list[index].Key;
				}
			}

			this.Workspace = new Workspace(constants, assemblyDirectory: assemblyDirectory, baseDirectory: path);
			this.HttpService = new HttpService();

			txtLog.Text += "version: " + GetVersion() + "\n";
			txtLog.Text += "(RELEASE)\n";
			txtLog.Text += "Directory.GetCurrentDirectory() = " + Directory.GetCurrentDirectory() + "\n";
			txtLog.Text += "AssemblyDirectory() = " + AssemblyDirectory() + "\n";
			Title = "Parallel Reader " + GetVersion();

			// The sixth box is only hidden; it stays in CommonPointsCheckboxes and is still synced
			// with the selected document.
			this.chkCommonPoint6.Visibility = Visibility.Hidden;
		}

		void ChooseDirectoryButton_Click(object sender, RoutedEventArgs e) {
			string path = GetFolderPath();
			// Null means the file dialog was cancelled, and the current workspace is kept.
			if (path == null)
				return;
			AlignButton.IsEnabled = true;
			cmdOpen.IsEnabled = true;

			Workspace.ChangeSourceDirectory(new DirectoryInfo(path));
			// Documents are rebuilt from scratch and keyed by Name, so two files with the same
			// name leave only the last one; the initial order is the dictionary's key order.
			Workspace.Documents = new Dictionary<string, Document>();

			foreach (var file in Workspace.SourceDirectory.EnumerateFiles("*.docx")) {
				var doc = new Document(file, Workspace);
				Workspace.Documents[doc.Name] = doc;
			}
			Workspace.DocumentsOrder = new List<string>(Workspace.Documents.Keys);

			txtWorkingDirectory.Text = Workspace.SourceDirectory.ToString();

			Workspace.LoadSpecification();

			Workspace.AssignAbbreviations();

			HighlightChangesCheckbox.IsChecked = Workspace.HighlightChanges;

			lstDocuments.Items.Clear();
			ListBoxItemsById = new Dictionary<string, Controls.ListBoxItem>();
			foreach (string docName in Workspace.DocumentsOrder) {
				var doc = Workspace.Documents[docName];
				var item = new Controls.ListBoxItem { Tag = doc };
				ListBoxItemsById[doc.Name] = item;

				if (!doc.Enabled) {
					item.FontStyle = FontStyles.Italic;
					item.Foreground = Brushes.Gray;
				}
				if (doc.IsMaster) {
					item.FontWeight = FontWeights.Bold;
				}
				item.Content = ListBoxItemStatus(item);
				lstDocuments.Items.Add(item);
			}

			txtLog.Text += $"{Workspace.WebAppDirectory}\n";
			txtLog.Text += Workspace.WebAppURL + "\n";

			// A serving failure is only reported, so alignment can still run without the local
			// server.
			try {
				HttpService.ServeFiles(Workspace.WebAppDirectory.ToString());
			} catch (Exception ex) {
				// e.g. the port is taken; the folder can still be aligned
				System.Windows.MessageBox.Show(ex.Message, "HttpService.ServeFiles: " + ex.Source);
			}
		}

		string GetFolderPath() {
			// The user picks any file in the folder, since the directory of that file is what is
			// returned.
			OpenFileDialog openFileDialog = new() {
				Title = "Vyberte libovolný soubor ve složce s prameny...",
			};
			Nullable<bool> result = openFileDialog.ShowDialog();
			if (result == true) {
				var fi = new FileInfo(openFileDialog.FileName);
				return fi.DirectoryName;
			}
			return null;
		}

		void lstDocuments_SelectionChanged(object sender, Controls.SelectionChangedEventArgs e) {
			// With nothing selected every per-document control is cleared and disabled.
			if (lstDocuments.SelectedItem == null) {
				chkDocumentUsed.IsEnabled = false;
				chkDocumentUsed.IsChecked = false;
				txtAbbreviation.IsEnabled = false;
				txtAbbreviation.Text = "";
				foreach (var cb in CommonPointsCheckboxes) {
					cb.IsEnabled = false;
					cb.IsChecked = false;
				}
				cmdMoveLeft.IsEnabled = false;
				cmdMoveRight.IsEnabled = false;
				return;
			}

			var lbItem = lstDocuments.SelectedItem as Controls.ListBoxItem;
			if (lbItem == null) {
				throw new Exception($"SelectionChangedEventArgs.AddedItems[0] is an instance of {e.AddedItems[0].GetType()}.");
			}
			if (lbItem.Tag == null) {
				throw new Exception("SelectionChangedEventArgs.AddedItems[0].Tag does not contain a Document instance.");
			}

			var doc = (Document)lbItem.Tag;

			chkDocumentUsed.IsEnabled = true;
			// Passing a bool as sender makes the shared handler only show doc.Enabled on the
			// checkbox without writing it back, and refresh the item style, master and point
			// boxes.
			chkDocumentUsed_CheckedOrUnchecked(sender: doc.Enabled, null /*e*/);
			txtAbbreviation.IsEnabled = doc.Enabled;
			txtAbbreviation.Text = doc.Abbreviation;

			cmdMoveLeft.IsEnabled = true;
			cmdMoveRight.IsEnabled = true;

			for (int index = 0; index < CommonPointsCheckboxes.Count; index++) {
				var cb = CommonPointsCheckboxes[index];
				var name = Workspace.AllCommonPoints[index];
				cb.IsEnabled = doc.Enabled;
				cb.IsChecked = doc.SyncPoints.Contains(name);
			}
		}

		/// <summary>
		/// Three callers: the checkbox itself, which writes its state to the document; "toggle"
		/// from a list double-click, which flips it; and a bool from selection, which only displays
		/// it. The "by_code" Tag makes the Checked/Unchecked event raised by setting IsChecked here
		/// return at once instead of handling the change twice.
		/// </summary>
		void chkDocumentUsed_CheckedOrUnchecked(object sender, RoutedEventArgs e) {
			if (lstDocuments.SelectedItem == null) {
				return;
			}
			var tag = chkDocumentUsed.Tag as string;
			if (tag != null && tag == "by_code") {
				return;
			}

			var lbItem = lstDocuments.SelectedItem as Controls.ListBoxItem;
			var doc = lbItem.Tag as Document;

			var enabled = chkDocumentUsed.IsChecked.GetValueOrDefault();
			bool shouldPersistChange = false;
			if (sender as string is string senderString && senderString == "toggle") {
				enabled = !enabled;
				chkDocumentUsed.Tag = "by_code";
				chkDocumentUsed.IsChecked = enabled;
				chkDocumentUsed.Tag = null;
			} else if (sender is bool boolValue) {
				enabled = boolValue;
				shouldPersistChange = true;
				chkDocumentUsed.Tag = "by_code";
				chkDocumentUsed.IsChecked = enabled;
				chkDocumentUsed.Tag = null;
			}

			if (!shouldPersistChange) {
				doc.Enabled = enabled;
			}

			lbItem.FontStyle = doc.Enabled ? FontStyles.Normal : FontStyles.Italic;
			lbItem.Foreground = doc.Enabled ? Brushes.Black : Brushes.Gray;

			// Enabling or disabling can change which document is first enabled, so the master is
			// recomputed before IsMaster is read below.
			HighlightMasterDocument();

			if (!shouldPersistChange && doc.Enabled && !doc.IsMaster) {
				// A newly enabled non-master document with no points gets "hranice vět" as its
				// default point.
				if (doc.SyncPoints.Count == 0) {
					doc.SyncPoints.Add("hranice vět");
					lbItem.Content = ListBoxItemStatus(lbItem);
				}
			}

			// Setting IsChecked fires chkCommonPoint_CheckedOrUnchecked, which returns early
			// because the box already matches the document.
			for (int index = 0; index < CommonPointsCheckboxes.Count; index++) {
				var cb = CommonPointsCheckboxes[index];
				var name = Workspace.AllCommonPoints[index];
				cb.IsEnabled = doc.Enabled;
				cb.IsChecked = doc.SyncPoints.Contains(name);
			}
			txtAbbreviation.IsEnabled = doc.Enabled;
		}

		void HighlightChangesCheckbox_CheckedOrUnchecked(object sender, RoutedEventArgs e) {
			bool isChecked = HighlightChangesCheckbox.IsChecked.GetValueOrDefault();
			Workspace.HighlightChanges = isChecked;
		}

		void cmdMoveLeft_Click(object sender, RoutedEventArgs e) {
			var index = lstDocuments.SelectedIndex;
			// Index -1 (no selection) or 0 (already first) cannot move left.
			if (index <= 0)
				return;
			// The order list and the list box are moved at the same index so that SelectedIndex
			// keeps addressing DocumentsOrder; e.g. index 2 is removed and reinserted at 1 in
			// both.
			var docName = Workspace.DocumentsOrder[index];
			Workspace.DocumentsOrder.RemoveAt(index);
			Workspace.DocumentsOrder.Insert(index - 1, docName);
			var item = lstDocuments.Items[index] as Controls.ListBoxItem;
			lstDocuments.Items.RemoveAt(index);
			lstDocuments.Items.Insert(index - 1, item);
			lstDocuments.SelectedIndex = index - 1;

			// Moving can change which enabled document comes first, so the master is recomputed.
			HighlightMasterDocument();
		}

		void cmdMoveRight_Click(object sender, RoutedEventArgs e) {
			var index = lstDocuments.SelectedIndex;
			// No selection, or the last item, cannot move right.
			if (index == -1 || index == lstDocuments.Items.Count - 1)
				return;
			var docName = Workspace.DocumentsOrder[index];
			Workspace.DocumentsOrder.RemoveAt(index);
			Workspace.DocumentsOrder.Insert(index + 1, docName);
			var item = lstDocuments.Items[index] as Controls.ListBoxItem;
			lstDocuments.Items.RemoveAt(index);
			lstDocuments.Items.Insert(index + 1, item);
			lstDocuments.SelectedIndex = index + 1;

			HighlightMasterDocument();
		}

		void chkCommonPoint_CheckedOrUnchecked(object sender, RoutedEventArgs e) {
			if (lstDocuments.SelectedItem == null) {
				return;
			}
			var chk = sender as Controls.CheckBox;
			// Each point checkbox's Tag holds its index as a string; a missing Tag makes int.Parse
			// throw.
			int index = int.Parse(chk.Tag as string);
			string name = Workspace.AllCommonPoints[index];
			var lbItem = lstDocuments.SelectedItem as Controls.ListBoxItem;
			var doc = lbItem.Tag as Document;
			// Showing a document's points sets the boxes from code, which changes nothing.
			if (chk.IsChecked.GetValueOrDefault() == doc.SyncPoints.Contains(name)) {
				return;
			}
			if (chk.IsChecked.GetValueOrDefault()) {
				doc.SyncPoints.Add(name);
			} else {
				doc.SyncPoints.Remove(name);
			}

			// The master's page is also marked, since changing a document's points or abbreviation
			// also marks its output for rebuilding.
			doc.Status = ComponentStatus.HTMLRequiresUpdate;
			if (Workspace.MasterDocument != null) {
				Workspace.MasterDocument.Status = ComponentStatus.HTMLRequiresUpdate;
			}

			lbItem.Content = ListBoxItemStatus(lbItem);
		}

		/// <summary>
		/// Item text is the document's ToString, its common point numbers, and an optional status
		/// line such as a percentage, joined by newlines.
		/// </summary>
		string ListBoxItemStatus(Controls.ListBoxItem item, string status = null) {
			var doc = item.Tag as Document;
			var list = new List<string> { doc.ToString(), doc.CommonPointNumbers };
			if (status != null)
				list.Add(status);
			return string.Join("\n", list);
		}

		/// <summary>
		/// Walks the list top to bottom; the first enabled document becomes master and all others
		/// are cleared, e.g. [disabled A, B, C] makes B master, and with none enabled there is no
		/// master.
		/// </summary>
		void HighlightMasterDocument() {
			bool isMasterSet = false;
			for (int i = 0; i < lstDocuments.Items.Count; i++) {
				var item = (Controls.ListBoxItem)lstDocuments.Items[i];
				var doc = (Document)item.Tag;
				if (!doc.Enabled || isMasterSet) {
					doc.IsMaster = false;
					item.FontWeight = FontWeights.Normal;
				} else if (doc.Enabled && !isMasterSet) {
					doc.IsMaster = true;
					item.FontWeight = FontWeights.Bold;
					isMasterSet = true;
				}
			}
		}

		async void AlignButton_Click(object sender, RoutedEventArgs _e) {
			// A click during a run cancels it; the button stays disabled until the finally block
			// below re-enables it.
			if (_task != null) {
				txtLog.Text += "cancelling...\n";
				_cancellationTokenSource.Cancel();
				AlignButton.Content = "Zastavuje se...";
				AlignButton.IsEnabled = false;
				Title = "Ruší se zarovnávání...";
				return;
			}
			if (Workspace.SourceDirectory == null)
				return;
			var webApp = new WebApp(Workspace);
			webApp.Instantiate();

			Mouse.OverrideCursor = Cursors.Wait;
			try {
				AlignButton.Content = "Zastavit";
			} catch(Exception ex) {
				Log.Error(ex, $"error setting {nameof(AlignButton)}'s ({AlignButton}) property 'Content' or 'IsEnabled'");
			}
			taskBarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
			// Selection and editing controls are locked so documents cannot change while the task
			// reads them.
			lstDocuments.SelectedItem = null;
			lstDocuments.IsEnabled = false;
			HighlightChangesCheckbox.IsEnabled = false;
			ChooseDirectoryButton.IsEnabled = false;

			_cancellationTokenSource = new CancellationTokenSource();

			_task = webApp.CreateAsync(DisplayProgress, _cancellationTokenSource.Token);
			string err = null;
			// https://stackoverflow.com/a/35790409
			try {
				// The task returns null on success or an error text; a thrown exception is turned
				// into that text too, while cancellation leaves err null.
				err = await _task;
			} catch (OperationCanceledException) {
				txtLog.Text += "cancelled\n";
				Title = "Zarovnávání zrušeno";
			} catch (Exception ex) {
				err = ex.ToString();
				System.Windows.MessageBox.Show(err, "webApp.CreateAsync: " + ex.Source);
			} finally {
				// Runs on success, failure and cancellation alike, so the UI is always unlocked
				// and the next click starts a new run.
				CompareProcessExited(err);
				_task = null;
				lstDocuments.IsEnabled = true;
				HighlightChangesCheckbox.IsEnabled = true;
				ChooseDirectoryButton.IsEnabled = true;
			}

			// Saving is skipped after an error or a cancellation.
			if (err == null && !_cancellationTokenSource.IsCancellationRequested) {
				Workspace.Save();
			}
		}

		/// <summary>
		/// Keeps any exception from rendering progress inside this callback, logging it with the
		/// stage name.
		/// </summary>
		void DisplayProgress(CreateWebAppProgressInfo progress) {
			try {
				DisplayProgress_(progress);
			} catch (Exception ex) {
				Log.Error(ex, "stage: " + progress.Stage);
			}
		}

		void DisplayProgress_(CreateWebAppProgressInfo progress) {
			txtLog.Text += progress.Stage + "\n";
			if (progress.DocumentStatus.Count == 0)
				return;
			decimal completedDocuments = 0;
			// DocumentStatus maps document names to a fraction done, e.g. 0.5 shows "50 %"; only
			// an exact 1.0 counts as completed, giving titles like "2/3 Pracuje se...".
			foreach (var entry in progress.DocumentStatus) {
				// A name without an item throws here and is caught and logged by DisplayProgress.
				var item = ListBoxItemsById[entry.Key];
				try {
					item.Content = ListBoxItemStatus(item, $"{entry.Value.Value * 100} %");
				} catch (Exception ex) {
					Log.Error(ex, $"item.Content null? ({entry.Key})");
				}
				if (entry.Value.Value == 1.0)
					completedDocuments++;
			}
			string state = completedDocuments < progress.DocumentStatus.Count ? "Pracuje se..." : "Hotovo";
			Title = $@"{completedDocuments}/{progress.DocumentStatus.Count} {state}";

			_progressValue = (double)completedDocuments / progress.DocumentStatus.Count;
		}

		//https://stackoverflow.com/a/35793060
		void CompareProcessExited(string err) {
			CompareProcessExited_(err);
		}

		void CompareProcessExited_(string err) {
			Mouse.OverrideCursor = Cursors.Arrow;

			// Each property is set in its own try so a failure on one still lets the other be set.
			try {
				AlignButton.Content = "Zarovnat";
			} catch(Exception ex) {
				Log.Error(ex, $"error setting {nameof(AlignButton)}'s ({AlignButton}) property 'Content'");
			}
			try {
				AlignButton.IsEnabled = true;
			} catch (Exception ex) {
				Log.Error(ex, $"error setting {nameof(AlignButton)}'s ({AlignButton}) DEPENDENCY property 'IsEnabled'");
			}

			if (err == null) {
				taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
			} else {
				// A failed run shows a full taskbar bar in the error state.
				taskBarItemInfo.ProgressState = TaskbarItemProgressState.Error;
				taskBarItemInfo.ProgressValue = 1;
				this.Title = "Zarovnání selhalo";
			}
		}

		void cmdOpen_Click(object sender, RoutedEventArgs e) {
			if (Workspace.SourceDirectory == null)
				return;

			using var myProcess = new Process();
			// Shell execution opens the URL with the system's default handler.
			myProcess.StartInfo = new ProcessStartInfo(Workspace.WebAppURL) { UseShellExecute = true };
			myProcess.Start();
		}

		public static string AssemblyDirectory() {
			// CodeBase is a file URI; its path is unescaped (e.g. %20 back to a space) before the
			// folder is taken.
			UriBuilder uri = new(Assembly.GetExecutingAssembly().CodeBase);
			return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
		}

		void lstDocuments_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			chkDocumentUsed_CheckedOrUnchecked("toggle", null);
		}

		void Window_KeyDown(object sender, KeyEventArgs e) {
			// F12 swaps the log and dedication canvases, so exactly one of them is shown.
			if (e.Key == Key.F12) {
				var b = !LogCanvas.IsVisible;
				LogCanvas.Visibility = BoolToVisibility(b);
				DedicationCanvas.Visibility = BoolToVisibility(!b);
			}
		}

		void Window_Loaded(object sender, RoutedEventArgs e) {
			// The log text box is stretched to the grid's size once layout has sizes, and the log
			// starts hidden.
			txtLog.Margin = new Thickness(left: 0, top: 0, right: 0, bottom: 0);
			Canvas.SetLeft(txtLog, 0);
			Canvas.SetTop(txtLog, 0);
			txtLog.Width = grid.ActualWidth;
			txtLog.Height = grid.ActualHeight;
			LogCanvas.Visibility = Visibility.Hidden;

			txtLog.Text += $"{Workspace.OutputBaseDirectory}\n";
		}

		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			// Stops the HTTP server when the window closes.
			HttpService.Stop();
		}

		void txtAbbreviation_TextChanged(object sender, Controls.TextChangedEventArgs e) {
			if (lstDocuments.SelectedIndex == -1) {
				return;
			}
			var lbItem = lstDocuments.SelectedItem as Controls.ListBoxItem;
			var doc = lbItem.Tag as Document;
			doc.Status = ComponentStatus.HTMLRequiresUpdate;
			if (Workspace.MasterDocument != null) {
				Workspace.MasterDocument.Status = ComponentStatus.HTMLRequiresUpdate;
			}
			// The trimmed text is stored, so " X " is kept as "X".
			doc.Abbreviation = txtAbbreviation.Text.Trim();
			lbItem.Content = ListBoxItemStatus(lbItem);
		}

		string GetVersion() {
			string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			if (version.EndsWith(".0")) {
				version = version[0..^2]; // trim ".0"
			}
			return version;
		}
		void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			if (EventBelongsToWidget(e.OriginalSource)) {
				// we do not want to ruin a splendid feature of .NET
				return;
			}
			// Double-clicks outside the widgets switch every label between its two wordings and
			// hide CompareLabel in the "Edice" wording.
			_evaluateLabels = !_evaluateLabels;
			CompareLabel.Visibility = BoolToVisibility(!_evaluateLabels);
			StaticSyncPointsLabel.Content = _evaluateLabels
				? "Srovnávací kritérium"
				: "Společné body s prvním textem";
			SourceDirectoryLabel.Content = _evaluateLabels
				? "Složka s edicemi"
				: "Složka s texty";
			SourcesLabel.Content = _evaluateLabels
				? "Edice"
				: "Texty";
			SourceLabel.Content = _evaluateLabels
				? "Edice"
				: "Text";
		}

		Visibility BoolToVisibility(bool show) {
			// Hidden keeps the element's layout space, unlike Collapsed.
			if (!show)
				return Visibility.Hidden;
			return Visibility.Visible;
		}

		/// <summary>
		/// Matched by exact type, so a subclass of these controls is not recognised.
		/// </summary>
		static HashSet<Type> WidgetTypes = new() {
			typeof(ListBox),
			typeof(Button),
			typeof(CheckBox),
			typeof(TextBox),
		};
		bool EventBelongsToWidget(object rawOriginalSource) {
			// I believe that, in good .NET tradition, the double-click event should have been an event defined in the
			// control classes (or better in some abstract class) - TextBox.TextDoubleClickEvent, etc.
			// https://stackoverflow.com/a/3419012
			if (rawOriginalSource as DependencyObject is not DependencyObject originalSource)
				return false;
			// Walks up the visual tree from the clicked element; any ancestor that is a listed
			// widget, such as the document list, means the double-click belongs to that widget.
			for (var d = originalSource; d != null; d = VisualTreeHelper.GetParent(d)) {
				var type = d.GetType();
				if (WidgetTypes.Contains(type)) {
					return true;
				}
			}
			return false;
		}
	}
}
