using System;

namespace FilterConverter2
{
	/// <summary>
	/// メールフィルタのデータを保持するクラス
	/// </summary>
	[Serializable]
	class MailFilter
	{
		/// <summary>フィルタを使用するかどうか</summary>
		private bool isUse = false;
		/// <summary>フィルタに掛ける対象ヘッドを表すHNAME</summary>
		private string headerName = "";
		/// <summary>フィルタ値</summary>
		private string headerValue = "";
		/// <summary>フィルタ条件を表す番号</summary>
		private int condition = 0;
		/// <summary>含まれるかを逆にする</summary>
		private bool isNotContainName = false;
		/// <summary>完全一致で比較する</summary>
		private bool isEquation = false;
		/// <summary>正規表現で比較する</summary>
		private bool isRegex = false;

		/// <summary>
		/// Only created by the parser; fields start as false, empty strings and 0, which are
		/// written out unchanged when the old file omits an element.
		/// </summary>
		internal MailFilter() {}

		/// <summary>
		/// フィルタを使用するかどうかを取得または設定する
		/// 設定	使用します : Trueをセット、使用しない :Falseをセット
		/// </summary>
		internal bool IsUse
		{
			get {
					return isUse;
			}
			set {
					isUse = value;
			}
		}
		
		/// <summary>
		/// フィルタに掛ける対象ヘッドを表すHNAMEを取得または設定する
		/// 例) From,Subject,To
		/// </summary>
		internal string HeaderName
		{
			get {
					return headerName;
			}
			set {
					headerName = value;
			}
		}

		/// <summary>
		/// 含まれるかを逆にしているかを取得または設定する
		/// </summary>
		internal bool IsNotContainName
		{
			get{
					return isNotContainName;
			}
			set {
					isNotContainName = value;
			}
		}

		/// <summary>
		/// フィルタ値を取得または設定する
		/// </summary>
		internal string HeaderValue
		{
			get {
					return headerValue;
			}
			set {
					headerValue = value;
			}
		}

		/// <summary>
		/// フィルタ条件を表す番号を取得または設定する
		/// </summary>
		internal int Condition
		{
			get {
					return condition;
			}
			set {
					condition = value;
			}
		}

		/// <summary>
		/// 完全一致で比較するを取得または設定する
		/// （含むか、等しいか)
		/// 設定	使用します : Trueをセット、使用しない :Falseをセット
		/// </summary>
		internal bool IsEquation
		{
			get {
					return isEquation;
			}
			set {
					isEquation = value;
			}
		}

		/// <summary>
		/// 正規表現で比較するを取得または設定する
		///  （正規表現を使うか、使わないか)
		/// 設定	使用します : Trueをセット、使用しない :Falseをセット
		/// </summary>
		internal bool IsRegex
		{
			get {
					return isRegex;
			}
			set {
					isRegex = value;
			}
		}
	}
}
