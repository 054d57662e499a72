/*
 * Converts each account's filter.xml into the version 1.6 layout from a small dialog. Clicking the
 * button runs DoConvert, which visits every subfolder of the ACCOUNT folder. For each existing
 * filter.xml, doParse4FilterXML reads the old entries into three lists of MailFilter in a fixed
 * order: notify, not-notify, delete. It returns null when the root already carries a version
 * attribute, and only a non-null result leads to a backup copy and then write4NewFormatFile
 * overwriting the file. The isProcess flag, set while the click handler runs, tells the closing
 * handler whether to dispose the form.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text;

namespace FilterConverter2
{
	/// <summary>
	/// Mail Check It! Ver1.6向けのFilter.xmlに変換
	/// </summary>
	public class FilterConverter2 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Windows Forms needs the UI thread to run in a single-threaded apartment.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			// Run blocks until the form closes; the success path in okButton_Click ends it by
			// disposing the form.
			Application.Run(new FilterConverter2());
		}

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Caption shared by the success and failure message boxes.
		/// </summary>
		private static readonly string APPLICATION_NAME = "FilterConverter2";

		private const string ACCOUNT_PATH = "ACCOUNT";
		/// <summary>
		/// Looked up in every account subfolder; the backup copy appends "_BAK", giving
		/// filter.xml_BAK.
		/// </summary>
		private const string FILTER_FILE_NAME = "filter.xml";

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button okButton;

		/// <summary>
		/// 処理中かを持つフラグ
		/// true : 処理中
		/// false: 処理中ではない
		/// </summary>
		private bool isProcess = false;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public FilterConverter2()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用しているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(24, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(240, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "Mail Check It! Ver1.6向けフィルタに変換します";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(88, 32);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(104, 24);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "確認(&O)";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// mainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(282, 61);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "mainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "FilterConverter2";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.mainForm_Closing);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// ボタンクリック時の処理
		/// (メイン処理の呼び出しを行う)
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">イベント引数</param>
		private void okButton_Click(object sender, System.EventArgs e)
		{
			// Set before the work starts so that a Closing event raised during conversion skips
			// the Dispose in mainForm_Closing.
			isProcess = true;
			// ボタンを非活性化
			this.okButton.Enabled = false;
			// 処理部の呼び出し
			try{
				// An exception from any account's parse or write lands in the catch below;
				// accounts handled before the failing one keep their converted file and backup.
				DoConvert();
				MessageBox.Show(this, "フィルタ変換は正常に終了しました", APPLICATION_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
				// Disposing the form after the message closes the dialog, which lets
				// Application.Run in Main return.
				this.Dispose();
			}catch(Exception ex) {
				MessageBox.Show(this, "フィルタ変換に失敗しました", APPLICATION_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
				// The exception detail goes only to the console; the user sees just the generic
				// failure text.
				Console.WriteLine(ex);
			}
			// ボタンを活性化
			this.okButton.Enabled = true;
			// Cleared last so that a later close disposes the form again.
			isProcess = false;
		}

		/// <summary>
		/// フォームが閉じられるときになされる処理
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">イベント引数</param>
		private void mainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// While a conversion is running, this handler does nothing.
			if(isProcess == false){
				this.Dispose();
			}
		}

		/// <summary>
		/// フィルタの変換を行う
		/// </summary>
		private void DoConvert() {
			try {
				// Built from the startup folder, "..", and ACCOUNT, so the accounts are looked for
				// one level above the program folder; GetDirectories throws if the folder is
				// absent, which ends in the click handler's failure message.
				DirectoryInfo accountDir = new DirectoryInfo(
					Application.StartupPath + Path.DirectorySeparatorChar +
					".." + Path.DirectorySeparatorChar +
					Path.DirectorySeparatorChar +
					ACCOUNT_PATH
				);

				// filter.xmlファイルがあるかチェック
				foreach(DirectoryInfo accountInfoDir in accountDir.GetDirectories()) {
					string filterFile = accountInfoDir.FullName + Path.DirectorySeparatorChar + FILTER_FILE_NAME;
					FileInfo filterXmlInfo = new FileInfo(filterFile);
					// Account folders without a filter.xml are skipped without notice.
					if(filterXmlInfo.Exists) {
						// ファイルがあるなら旧フィルタ情報を解析(保持しているデータを取り出す)
						ArrayList filtersList = doParse4FilterXML(filterXmlInfo);
						// A null result means the file already has a version attribute, so it gets
						// neither a backup nor a rewrite; a second run therefore leaves the first
						// backup alone.
						if(filtersList != null) {
							// 旧ファイルをバックアップ
							filterXmlInfo.CopyTo(filterFile + "_BAK", true);
							// バックアップファイルの情報を取得しなおす
							filterXmlInfo = new FileInfo(filterFile);
							// フィルタファイルを新形式で書き込む
							write4NewFormatFile(filterXmlInfo, filtersList);
						}
					}
				}

			} catch(Exception ex) {
				throw(ex);
			}
		}

		/// <summary>
		/// filter.xmlを解析する
		/// </summary>
		/// <param name="fileInfo">HeaderFilter管理ファイル</param>
		/// <returns>各フィルタの情報</returns>
		private ArrayList doParse4FilterXML(FileInfo fileInfo) {
			// XmlTextReader
			XmlTextReader xmlTextReader = null;

			// フィルタオブジェクトを格納するArraylist
			ArrayList filtersList = new ArrayList();
			// The three lists are added below in this order (index 0 notify, 1 not-notify, 2
			// delete), and write4NewFormatFile reads them back by those indexes.
			ArrayList notifyQueue = new ArrayList();
			ArrayList notNotifyQueue = new ArrayList();
			ArrayList deleteQueue = new ArrayList();
			// 全フィルタタイプをリストに突っ込んどく
			filtersList.Add(notifyQueue);		// 通知フィルタ
			filtersList.Add(notNotifyQueue);	// 非通知フィルタ
			filtersList.Add(deleteQueue);		// 削除フィルタ

			try {
				//----------------------------------
				// リソースファイルのパース
				StreamReader reader = new StreamReader(new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.Default);
				// Reads with Encoding.Default, the same encoding the writer uses, so header text
				// keeps its encoding.
				xmlTextReader = new XmlTextReader(reader);
				// A null resolver stops the reader from fetching any external resource the file
				// refers to.
				xmlTextReader.XmlResolver = null;
				// パース中のフィルタ情報を保持するクラスの器
				MailFilter filter = null;
				// 現在のタイプ
				int type = 0;
				while(xmlTextReader.Read()) {
					// IsStartElement skips whitespace and comments to the next content node; end
					// tags and text nodes fall through untouched.
					if(xmlTextReader.IsStartElement() == true) {
						string nodeName = xmlTextReader.Name;
						switch(nodeName)
							{
							// Filters
							case "Filters":
							{
								// The old root has no version attribute; any value at all stops
								// parsing and discards the lists collected so far.
								string version = xmlTextReader.GetAttribute("version");
								if(version == null) continue;
								// 既に新形式のため変換しない
								return null;
							}
							// NotifyFilter
							case "NotifyFilter":
								// type stays in effect until the next category element; since it
								// starts at 0, Filter elements seen before any category go to the
								// notify list.
								type = 0;
								continue;
							// NotNotifyFilter
							case "NotNotifyFilter":
								type = 1;
								continue;
							// DeleteFilter
							case "DeleteFilter":
								type = 2;
								continue;
							// Filter
							case "Filter":
								filter = new MailFilter();
								// The first attribute is read whatever its name; Boolean.Parse
								// accepts "True" or "false" in any case, and throws on other text
								// or a missing attribute, which fails the whole conversion.
								filter.IsUse = Boolean.Parse(xmlTextReader.GetAttribute(0));

								// The MailFilter is stored before its child elements are read; the
								// setters below change the same object, so the stored entry picks
								// up those values.
								switch(type)
									{
									// NotifyFilter
									case 0:
										notifyQueue.Add(filter);
										break;
									// NotNotifyFilter
									case 1:
										notNotifyQueue.Add(filter);
										break;
									// DeleteFilter
									case 2:
										deleteQueue.Add(filter);
										break;
									}
								continue;
							// HeaderName,ヘッダ名
							case "HeaderName":
								// Child elements before the first Filter are ignored; after that,
								// they update the most recent Filter.
								if(filter == null) continue;
								filter.HeaderName = xmlTextReader.ReadString();
								continue;
							// HeaderValue
							case "HeaderValue":
								if(filter == null) continue;
								filter.HeaderValue = xmlTextReader.ReadString();
								continue;
							// Condition
							case "Condition":
								if(filter == null) continue;
								// int.Parse throws on non-numeric text; the value is written back
								// with XmlConvert.
								filter.Condition = int.Parse(xmlTextReader.ReadString());
								continue;
							// NotContainName,含まれない
							case "NotContainHeader":
								if(filter == null) continue;
								// The element NotContainHeader maps to IsNotContainName; the
								// writer uses the same element name.
								filter.IsNotContainName = Boolean.Parse(xmlTextReader.ReadString());
								continue;
							// Equation
							case "Equation":
								if(filter == null) continue;
								filter.IsEquation = Boolean.Parse(xmlTextReader.ReadString());
								continue;
							// Regex
							case "Regex":
								if(filter == null) continue;
								filter.IsRegex = Boolean.Parse(xmlTextReader.ReadString());
								continue;
							}
					}
				}
			}catch(Exception) {
				// Rethrown as is; the finally block closes the reader and its stream before the
				// exception leaves.
				throw;
			}finally{
				if(xmlTextReader != null) {
					try {
						xmlTextReader.Close();
						xmlTextReader = null;
					}catch(Exception) {}
				}
			}

			// Lists may be empty; the writer still emits an empty category element for each.
			return filtersList;
		}

		/// <summary>
		/// 新形式のフィルタ情報が書き込まれたファイルを作成する
		/// </summary>
		/// <param name="fileInfo">以前のフィルタ管理ファイル情報</param>
		/// <param name="filtersList">通知フィルタ情報</param>
		private void write4NewFormatFile(FileInfo fileInfo, ArrayList filtersList) {
			XmlTextWriter xmlTextWriter = null;

			try{
				// FileMode.Create truncates the old file; DoConvert copies it to the _BAK file
				// beforehand, so the previous content survives there.
				FileStream outputStream = new FileStream(fileInfo.FullName, FileMode.Create, FileAccess.Write, FileShare.None);
				xmlTextWriter = new XmlTextWriter(outputStream, Encoding.Default);

				// インデントを自動的に入れる
				xmlTextWriter.Formatting = Formatting.Indented;
				// Passing false writes standalone="no" into the XML declaration.
				xmlTextWriter.WriteStartDocument(false);
				// Because the root carries version="1.6", doParse4FilterXML returns null for this
				// file on later runs.
				xmlTextWriter.WriteStartElement("Filters");
				// 1.6形式
				xmlTextWriter.WriteAttributeString("version", "1.6");

				// 通知フィルタ情報作成
				//-----------------------------
				// リスト取得
				ArrayList filterList = (ArrayList)filtersList[0];
				xmlTextWriter.WriteStartElement("NotifyFilter");
				for(int i=0; i < filterList.Count; i++) {
					MailFilter filterInfo = (MailFilter)filterList[i];
					xmlTextWriter.WriteStartElement("FilterGroup");
					// Names are numbered from 1 per category; the second notify entry becomes
					// "通知フィルタ2".
					xmlTextWriter.WriteAttributeString("Name", "通知フィルタ" + (i+1));
					// The old enabled flag moves to the group, while the first inner Filter below
					// is always written with Use True.
					xmlTextWriter.WriteAttributeString("Use", filterInfo.IsUse.ToString());
					// 複数フィルタを登録出来るが、旧フィルタは単独フィルタしか作成できなかった
					// そのため、常に先頭のフィルタの指定内容に準ずる
					xmlTextWriter.WriteAttributeString("Combination", "0");

					// フィルタ情報書き込み
					// 先頭-最終 => True,True,True
					// 先頭-最終 => True,False,False
					
					
					// 1.5以前の時の情報の書き込み。つまり先頭のフィルタ
					xmlTextWriter.WriteStartElement("Filter");
					xmlTextWriter.WriteAttributeString("Use", "True");
					xmlTextWriter.WriteElementString("HeaderName", filterInfo.HeaderName);
					xmlTextWriter.WriteElementString("HeaderValue", filterInfo.HeaderValue);
					// XmlConvert gives culture-independent digits; the bool values are written as
					// "True" or "False", which Boolean.Parse reads back.
					xmlTextWriter.WriteElementString("Condition", XmlConvert.ToString(filterInfo.Condition));
					xmlTextWriter.WriteElementString("NotContainHeader", filterInfo.IsNotContainName.ToString());
					xmlTextWriter.WriteElementString("Equation", filterInfo.IsEquation.ToString());
					xmlTextWriter.WriteElementString("Regex", filterInfo.IsRegex.ToString());
					xmlTextWriter.WriteEndElement();
					xmlTextWriter.Flush();

					// 通知フィルタは、単独で作成される
					// 残りのフィルタは、未使わせるため、Useを0にする
					// 残りは2つ
					for(int j=1; j < 3; j++) {
						// j takes the values 1 and 2, adding two empty disabled slots, so each
						// group holds three Filter elements: one real and two with Use False.
						xmlTextWriter.WriteStartElement("Filter");
						xmlTextWriter.WriteAttributeString("Use", "False");
						xmlTextWriter.WriteEndElement();
						xmlTextWriter.Flush();
					}
				
					xmlTextWriter.WriteEndElement();
					xmlTextWriter.Flush();
				}
				// Closes NotifyFilter; an empty list still produces the element with no groups.
				xmlTextWriter.WriteEndElement();
				xmlTextWriter.Flush();
				//-----------------------------

				// 非通知フィルタ情報作成
				//-----------------------------
				// リスト取得
				filterList = (ArrayList)filtersList[1];
				// Same layout as the notify section, taken from list index 1.
				xmlTextWriter.WriteStartElement("NotNotifyFilter");
				for(int i=0; i < filterList.Count; i++) {
					MailFilter filterInfo = (MailFilter)filterList[i];
					xmlTextWriter.WriteStartElement("FilterGroup");
					xmlTextWriter.WriteAttributeString("Name", "非通知フィルタ" + (i+1));
					xmlTextWriter.WriteAttributeString("Use", filterInfo.IsUse.ToString());
					// 複数フィルタを登録出来るが、旧フィルタは単独フィルタしか作成できなかった
					// そのため、常に先頭のフィルタの指定内容に準ずる
					xmlTextWriter.WriteAttributeString("Combination", "0");

					// フィルタ情報書き込み
					// 先頭-最終 => True,True,True
					// 先頭-最終 => True,False,False
					
					// 1.5以前の時の情報の書き込み。つまり先頭のフィルタ
					xmlTextWriter.WriteStartElement("Filter");
					xmlTextWriter.WriteAttributeString("Use", "True");
					xmlTextWriter.WriteElementString("HeaderName", filterInfo.HeaderName);
					xmlTextWriter.WriteElementString("HeaderValue", filterInfo.HeaderValue);
					xmlTextWriter.WriteElementString("Condition", XmlConvert.ToString(filterInfo.Condition));
					xmlTextWriter.WriteElementString("NotContainHeader", filterInfo.IsNotContainName.ToString());
					xmlTextWriter.WriteElementString("Equation", filterInfo.IsEquation.ToString());
					xmlTextWriter.WriteElementString("Regex", filterInfo.IsRegex.ToString());
					xmlTextWriter.WriteEndElement();
					xmlTextWriter.Flush();

					for(int j=1; j < 3; j++) {
						xmlTextWriter.WriteStartElement("Filter");
						xmlTextWriter.WriteAttributeString("Use", "False");
						xmlTextWriter.WriteEndElement();
						xmlTextWriter.Flush();
					}
				
					xmlTextWriter.WriteEndElement();
					xmlTextWriter.Flush();
				}
				xmlTextWriter.WriteEndElement();
				xmlTextWriter.Flush();
				//-----------------------------
				
				// 削除フィルタ情報作成
				//-----------------------------
				// リスト取得
				filterList = (ArrayList)filtersList[2];
				// Same layout again, taken from list index 2.
				xmlTextWriter.WriteStartElement("DeleteFilter");
				for(int i=0; i < filterList.Count; i++) {
					MailFilter filterInfo = (MailFilter)filterList[i];
					xmlTextWriter.WriteStartElement("FilterGroup");
					xmlTextWriter.WriteAttributeString("Name", "削除フィルタ" + (i+1));
					xmlTextWriter.WriteAttributeString("Use", filterInfo.IsUse.ToString());
					// 複数フィルタを登録出来るが、旧フィルタは単独フィルタしか作成できなかった
					// そのため、常に先頭のフィルタの指定内容に準ずる
					xmlTextWriter.WriteAttributeString("Combination", "0");

					// フィルタ情報書き込み
					// 先頭-最終 => True,True,True
					// 先頭-最終 => True,False,False
					
					// 1.5以前の時の情報の書き込み。つまり先頭のフィルタ
					xmlTextWriter.WriteStartElement("Filter");
					xmlTextWriter.WriteAttributeString("Use", "True");
					xmlTextWriter.WriteElementString("HeaderName", filterInfo.HeaderName);
					xmlTextWriter.WriteElementString("HeaderValue", filterInfo.HeaderValue);
					xmlTextWriter.WriteElementString("Condition", XmlConvert.ToString(filterInfo.Condition));
					xmlTextWriter.WriteElementString("NotContainHeader", filterInfo.IsNotContainName.ToString());
					xmlTextWriter.WriteElementString("Equation", filterInfo.IsEquation.ToString());
					xmlTextWriter.WriteElementString("Regex", filterInfo.IsRegex.ToString());
					xmlTextWriter.WriteEndElement();
					xmlTextWriter.Flush();

					// 削除フィルタは、単独フィルタとして作成する
					// 残りのフィルタは、未使用とするため、Useを0にする
					// 残りは2つ
					for(int j=1; j < 3; j++) {
						xmlTextWriter.WriteStartElement("Filter");
						xmlTextWriter.WriteAttributeString("Use", "False");
						xmlTextWriter.WriteEndElement();
						xmlTextWriter.Flush();
					}
				
					xmlTextWriter.WriteEndElement();
					xmlTextWriter.Flush();
				}
				xmlTextWriter.WriteEndElement();
				xmlTextWriter.Flush();
				//-----------------------------
				
			}catch (Exception) {
				// Any failure, including one while opening the file, leaves as this generic
				// exception.
				throw new Exception("ファイル書込み中に例外が発生しました。");
			}finally {
				if(xmlTextWriter != null) {
					try {
						// Close writes any remaining output and closes the FileStream; errors
						// while closing are swallowed.
						xmlTextWriter.Close();
						xmlTextWriter = null;
					}catch(Exception) {}
				}
			}
		}
	}
}
