/*
 * Watches the clipboard on a timer and, when its text parses as a four-part IPv4 address, shows it
 * in a label and enables a button that starts the caster executable with "-i<ip> -p<port>". On
 * load the form sets defaults, then reads ibukipyon.ini to override the button text, port,
 * executable path, timer interval and two auto-connect flags, then checks the clipboard once.
 * mPreviousIp holds the last address launched, so auto-connect fires only when a new address
 * appears. Text that is not a valid address disables the button and clears that memory.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Net;

namespace ibukipyon
{
	public class frmIbukipyon: System.Windows.Forms.Form
	{
		//------------------------------------------------------------------------------
		#region デザイナ変数
		private System.Windows.Forms.Timer timerClipBoardWatcher;
		private System.ComponentModel.IContainer components;
		#endregion

		#region 変数
		private System.Windows.Forms.Button btnLaunch;
		private string mCasterPath;
		private string mArg;
		private string mPort;
		/// <summary>
		/// Last address passed to the launcher; empty means none yet, so any valid address counts
		/// as new.
		/// </summary>
		private string mPreviousIp;
		/// <summary>
		/// When set, each tick that finds a new valid address launches at once; it is set only from
		/// the ini.
		/// </summary>
		private bool mAutoConnectCopy;
		/// <summary>
		/// Same as mAutoConnectCopy, but for the single clipboard check in Load.
		/// </summary>
		private bool mAutoConnectLaunch;
		private System.Windows.Forms.Label lblIp;
		#endregion
		//------------------------------------------------------------------------------

		#region 生成と破棄
		public frmIbukipyon()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		//------------------------------------------------------------------------------
		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.timerClipBoardWatcher = new System.Windows.Forms.Timer(this.components);
			this.btnLaunch = new System.Windows.Forms.Button();
			this.lblIp = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//
			// timerClipBoardWatcher
			//
			this.timerClipBoardWatcher.Enabled = true;
			this.timerClipBoardWatcher.Interval = 200;
			this.timerClipBoardWatcher.Tick += new System.EventHandler(this.timerClipBoardWatcher_Tick);
			//
			// btnLaunch
			//
			this.btnLaunch.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.btnLaunch.Location = new System.Drawing.Point(0, 24);
			this.btnLaunch.Name = "btnLaunch";
			this.btnLaunch.Size = new System.Drawing.Size(234, 24);
			this.btnLaunch.TabIndex = 1;
			this.btnLaunch.Text = "ロンドン行くよ･･･";
			this.btnLaunch.Click += new System.EventHandler(this.btnLaunch_Click);
			//
			// lblIp
			//
			this.lblIp.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lblIp.Dock = System.Windows.Forms.DockStyle.Top;
			this.lblIp.Font = new System.Drawing.Font("MS UI Gothic", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.lblIp.Location = new System.Drawing.Point(0, 0);
			this.lblIp.Name = "lblIp";
			this.lblIp.Size = new System.Drawing.Size(234, 23);
			this.lblIp.TabIndex = 2;
			this.lblIp.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			//
			// frmIbukipyon
			//
			this.AcceptButton = this.btnLaunch;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(234, 48);
			this.Controls.Add(this.lblIp);
			this.Controls.Add(this.btnLaunch);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "frmIbukipyon";
			this.Text = "いぶきピョン";
			this.Load += new System.EventHandler(this.frmIbukipyon_Load);
			this.ResumeLayout(false);
		}
		#endregion

		//------------------------------------------------------------------------------
		#region メインエントリ ポイント
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// The STAThread attribute on Main is needed because the Clipboard calls require a
			// single-threaded apartment.
			Application.Run(new frmIbukipyon() );
		}
		#endregion

		//------------------------------------------------------------------------------
		#region ハンドルイベント
		private void timerClipBoardWatcher_Tick(object sender, System.EventArgs e) {
			IDataObject iData = null;
			try {
				// GetDataObject throws ExternalException when the clipboard cannot be opened;
				// iData then stays null.
				iData = Clipboard.GetDataObject();
			} catch (System.Runtime.InteropServices.ExternalException) {
			}

			// An empty clipboard (null), one that another program holds open, or non-text content
			// leaves the label and button state from the previous tick untouched.
			if (iData != null && iData.GetDataPresent(DataFormats.Text)) {
				try {
					// Text that fails CheckIpAddress throws and lands in the catch below, e.g.
					// "10.0.0" fails the four-part check.
					lblIp.Text = CheckIpAddress(iData.GetData(DataFormats.Text).ToString());
					btnLaunch.Enabled = true;
					if (mPreviousIp != lblIp.Text && mAutoConnectCopy) {
						btnLaunch_Click(btnLaunch, null);
					}
				} catch {
					btnLaunch.Enabled = false;
					lblIp.Text = "IPアドレスをコピーしてください";
					// Clearing the memory lets the same address auto-launch again after something
					// else was copied in between.
					mPreviousIp = "";
				}
			}
		}

		private void frmIbukipyon_Load(object sender, System.EventArgs e) {
			mCasterPath = "th075Caster.exe";
			mArg = "";
			mPort = "7500";
			mAutoConnectCopy = false;
			mAutoConnectLaunch = false;
			mPreviousIp = "";

			lblIp.Text = "IPアドレスをコピーしてください";
			btnLaunch.Text = "ロンドン行くよ･･･";
			// Replaces the designer's 200 ms before IniLoader runs, so an ini "interval" line wins
			// over both.
			timerClipBoardWatcher.Interval = 1000;

			IniLoader();

			IDataObject iData = null;
			try {
				iData = Clipboard.GetDataObject();
			} catch (System.Runtime.InteropServices.ExternalException) {
			}

			if (iData != null && iData.GetDataPresent(DataFormats.Text)) {
				try {
					lblIp.Text = CheckIpAddress(iData.GetData(DataFormats.Text).ToString());
					btnLaunch.Enabled = true;
					// Uses the launch-time flag, not the copy flag, so the two behaviours can be
					// chosen independently.
					if (mPreviousIp != lblIp.Text && mAutoConnectLaunch) {
						btnLaunch_Click(btnLaunch, null);
					}
				} catch {
					btnLaunch.Enabled = false;
					lblIp.Text = "IPアドレスをコピーしてください";
					mPreviousIp = "";
				}
			}

			this.Focus();
		}

		private void btnLaunch_Click(object sender, System.EventArgs e) {
			// Stored before starting, so even a failed start keeps auto-connect from retrying the
			// same address.
			mPreviousIp = lblIp.Text;

			try {
				mArg = "-i" + lblIp.Text + " -p" + mPort;
				Process.Start(mCasterPath, mArg);
			} catch (Exception ex) {
				MessageBox.Show(ex.Message, "エラー");
			}
		}
		#endregion

		//------------------------------------------------------------------------------
		#region 関数

		private void IniLoader() {
			StreamReader sr = null;
			try {
				string buf;
				string[] sp;
				// Any exception here, such as a missing file, a non-comment line without '=' or a
				// bad interval, goes to the catch, which shows the message and closes the form.
				sr = new StreamReader("ibukipyon.ini", Encoding.GetEncoding("shift_jis"));

				while (sr.Peek() > -1) {
					buf = sr.ReadLine();

					// Keys match by prefix, so "port = 7500" still matches "port"; only the text
					// between the first and second '=' is used as the value.
					sp = buf.Split('=');
					if (!sp[0].StartsWith("#")) {
						if (sp[0].StartsWith("launchbutton")) {
							btnLaunch.Text = sp[1].Substring(SkipSpace(sp));
						} else if (sp[0].StartsWith("port")) {
							mPort = sp[1].Substring(SkipSpace(sp));
						} else if (sp[0].StartsWith("casterpath")) {
							mCasterPath = sp[1].Substring(SkipSpace(sp));
						} else if (sp[0].StartsWith("autoconnectcopy")) {
							if (sp[1].Substring(SkipSpace(sp)) == "1") {
								mAutoConnectCopy = true;
							} else {
								mAutoConnectCopy = false;
							}
						} else if (sp[0].StartsWith("autoconnectlaunch")) {
							if (sp[1].Substring(SkipSpace(sp)) == "1") {
								mAutoConnectLaunch = true;
							} else {
								mAutoConnectLaunch = false;
							}
						} else if (sp[0].StartsWith("interval")) {
							timerClipBoardWatcher.Interval = int.Parse(sp[1].Substring(SkipSpace(sp)));
						}
					}
				}

				sr.Close();
			} catch (Exception ex) {
				if (sr != null) {
					sr.Close();
				}
				MessageBox.Show(ex.Message, "エラー");
				this.Close();
			}
		}

		private string CheckIpAddress(string ip) {
			//Ipの要素数をチェック
			if (ip.Split('.').Length != 4) {
				throw new Exception("IPの要素が4つでは無い");
			}

			//Ipアドレスのバリデーション
			try {
				// Returns the parsed address's own string form, which becomes the label text and
				// the launch argument.
				return IPAddress.Parse(ip).ToString();
			} catch (Exception ex) {
				throw new Exception(ex.Message);
			}
		}

		/// <summary>
		/// Counts only leading spaces, not tabs, in the value half; for " 7500" it returns 1, so
		/// Substring yields "7500". Trailing spaces are kept.
		/// </summary>
		private int SkipSpace(string[] strArr) {
			int i = 0;

			//Iniの文字として認められないスペースをスキップして、文字列の開始位置を取得
			while (i < strArr[1].Length && strArr[1][i] == ' ') {
				i++;
			}

			return i;
		}
		#endregion
	}
}
