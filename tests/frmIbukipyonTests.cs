/*
 * Runs the real frmIbukipyon form under xUnit, giving each test its own temporary folder as the
 * current directory. Because of that folder, the ibukipyon.ini written there and the
 * th075Caster.log read there belong to one test only. Start copies the ini from the output
 * directory, adds one line and shows the form. Copy sets the clipboard text and then calls the
 * private timer handler through reflection, so no test waits for the real timer. Tests run one at
 * a time because they share the process's current directory, PATH and clipboard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ibukipyon
{
	/// <summary>
	/// 本物の frmIbukipyon を Main と同じく表示して動かします。起動は stubs/ の代役の記録で確かめます。
	/// </summary>
	public class frmIbukipyonTests: IDisposable
	{
		#region 変数
		private const string PROMPT = "IPアドレスをコピーしてください";
		private static readonly string mOutput = AppDomain.CurrentDomain.BaseDirectory;
		private readonly string mFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private frmIbukipyon mForm;
		#endregion

		#region 準備と後始末
		static frmIbukipyonTests() {
			// フォームのイベントで起きた例外を Mono が飲み込まず、テストの失敗になるように
			Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) {
				throw e.Exception;
			};
			// 既定の casterpath (th075Caster.exe) で stubs/ の代役が見つかるように
			string stubs = Path.GetFullPath(Path.Combine(mOutput, "../../../../stubs"));
			// The ":" separator and the relative path four levels above the output folder assume a
			// Unix-like host that runs from the build output directory.
			Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
		}

		public frmIbukipyonTests() {
			Directory.CreateDirectory(mFolder);
			// Relative file names in the tests and in the form resolve against this folder.
			Environment.CurrentDirectory = mFolder;
		}

		public void Dispose() {
			if (mForm != null) {
				mForm.Dispose();
			}
			// The working directory goes back to the output folder before mFolder is deleted, so
			// it never points at a removed folder.
			Environment.CurrentDirectory = mOutput;
			Directory.Delete(mFolder, true);
		}
		#endregion

		#region 仕事ごとのテスト
		[Fact]
		public void StartReadsShippedIni() {
			EmptyClipboard();
			Start("");
			Tick();

			// The ini shipped with the program is expected to give a 1000 ms watcher interval.
			Assert.Equal(1000, Get<System.Windows.Forms.Timer>("timerClipBoardWatcher").Interval);
			Assert.Equal(PROMPT, Get<Label>("lblIp").Text);
		}

		[Fact]
		public void WatchShowsCopiedAddress() {
			Clipboard.SetText("hello");
			Start("");

			Copy("192.168.0.10");
			Assert.Equal("192.168.0.10", Get<Label>("lblIp").Text);
			Assert.True(Get<Button>("btnLaunch").Enabled);

			Copy("hello");
			Assert.Equal(PROMPT, Get<Label>("lblIp").Text);
			Assert.False(Get<Button>("btnLaunch").Enabled);
		}

		[Fact]
		public void ButtonLaunchesCaster() {
			Clipboard.SetText("hello");
			Start("");

			Copy("10.0.0.5");
			Get<Button>("btnLaunch").PerformClick();
			Assert.Equal(new[] { "-i10.0.0.5 -p7500" }, Launches(1));
		}

		[Fact]
		public void AutoConnectCopyLaunchesOncePerNewAddress() {
			Clipboard.SetText("hello");
			Start("autoconnectcopy=1");

			Copy("10.0.0.5");
			// Copying the same address a second time must not start a second launch.
			Copy("10.0.0.5");
			Assert.Single(Launches(1));

			// Non-address text in between makes the same address count as new again, so a second
			// log line is expected.
			Copy("hello");
			Copy("10.0.0.5");
			Assert.Equal(2, Launches(2).Length);
		}

		[Fact]
		public void AutoConnectLaunchLaunchesAtStart() {
			Clipboard.SetText("10.0.0.7");
			Start("autoconnectlaunch=1");

			Assert.Equal(new[] { "-i10.0.0.7 -p7500" }, Launches(1));
		}
		#endregion

		#region 規則のテスト
		[Fact]
		public void CheckIpAddressRefusesBadAddresses() {
			// Reflection wraps any exception thrown by CheckIpAddress in
			// TargetInvocationException, so each bad input must throw something. The form is built
			// but never shown.
			MethodInfo check = typeof(frmIbukipyon).GetMethod("CheckIpAddress", BindingFlags.NonPublic | BindingFlags.Instance);
			mForm = new frmIbukipyon();

			foreach (string ip in new[] { "10.1", "1.2.3.4.5", "256.1.1.1" }) {
				Assert.Throws<TargetInvocationException>(() => check.Invoke(mForm, new object[] { ip }));
			}
		}

		[Fact]
		public void IniLoaderMatchesPrefixSkipsSpacesAndComments() {
			Clipboard.SetText("hello");
			// The ini has spaces around "=" and a "#" line that sets port=1. It has no casterpath
			// line, so the default name is expected.
			File.WriteAllText("ibukipyon.ini", "port =  7600\n# port=1\n");
			Show();

			Assert.Equal("7600", Get<string>("mPort"));
			Assert.Equal("th075Caster.exe", Get<string>("mCasterPath"));
			Assert.Equal(1000, Get<System.Windows.Forms.Timer>("timerClipBoardWatcher").Interval);
		}

		[Fact]
		public void MissingCasterShowsErrorAndStaysOpen() {
			Clipboard.SetText("hello");
			Start("casterpath=nothere.exe");
			Copy("10.0.0.5");

			string title = null;
			// This UI-thread timer is meant to fire inside the click's modal message loop. It
			// closes every open form other than mForm and keeps the last title it saw.
			System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
			closer.Interval = 200;
			closer.Tick += delegate {
				foreach (Form box in Application.OpenForms.Cast<Form>().ToArray()) {
					if (box != mForm) {
						title = box.Text;
						box.Close();
					}
				}
			};
			closer.Start();
			Get<Button>("btnLaunch").PerformClick();
			closer.Dispose();

			Assert.Equal("エラー", title);
			Assert.False(mForm.IsDisposed);
		}
		#endregion

		#region 関数
		/// <summary>
		/// 出荷した ibukipyon.ini に一行を足して置き、フォームを表示します (後の行が勝ちます)。
		/// </summary>
		private void Start(string line) {
			// The appended line stays separate only if the shipped file ends with a newline.
			File.WriteAllText("ibukipyon.ini", File.ReadAllText(Path.Combine(mOutput, "ibukipyon.ini")) + line + "\n");
			Show();
		}

		private void Show() {
			mForm = new frmIbukipyon();
			mForm.Show();
		}

		private void Copy(string text) {
			Clipboard.SetText(text);
			Tick();
		}

		/// <summary>
		/// 新しい X ディスプレイのように、クリップボードを誰も持たない状態にします。持ち主になった
		/// xclip を終わらせ、まだこのプロセスが持っていればやり直します。
		/// </summary>
		private void EmptyClipboard() {
			// The loop stops as soon as GetDataObject returns null, or after ten tries.
			for (int i = 0; i < 10 && Clipboard.GetDataObject() != null; i++) {
				ProcessStartInfo info = new ProcessStartInfo("xclip", "-selection clipboard -quiet -i /dev/null");
				info.UseShellExecute = false;
				info.RedirectStandardError = true;
				Process xclip = Process.Start(info);
				// Blocks until xclip writes a line to standard error, and only then kills it.
				xclip.StandardError.ReadLine();
				Thread.Sleep(100);
				xclip.Kill();
				xclip.WaitForExit();
				Thread.Sleep(100);
			}
		}

		private void Tick() {
			// The handler gets a null sender.
			typeof(frmIbukipyon).GetMethod("timerClipBoardWatcher_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mForm, new object[] { null, EventArgs.Empty });
		}

		private T Get<T>(string name) {
			return (T)typeof(frmIbukipyon).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mForm);
		}

		/// <summary>
		/// 代役の記録が count 行になるまで待ち、さらに少し待って余計な起動が無いか見ます。
		/// </summary>
		private string[] Launches(int count) {
			// Polls up to 50 times at 100 ms each, about 5 seconds, before the final 500 ms wait.
			for (int i = 0; i < 50 && Lines().Length < count; i++) {
				Thread.Sleep(100);
			}
			Thread.Sleep(500);
			return Lines();
		}

		private string[] Lines() {
			// A missing log means no launch has happened yet, so an empty array is returned.
			return File.Exists("th075Caster.log") ? File.ReadAllLines("th075Caster.log") : new string[0];
		}
		#endregion
	}
}
