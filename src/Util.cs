using System;
using System.Windows.Forms;

namespace FelicaTest
{
	/// <summary>
	/// Util ⇒ 便利クラス
	/// </summary>
	public class Util
	{
		public static MainForm form;

		/// <summary>
		/// メッセージ送出
		/// </summary>
		/// <param name="m"></param>
		/// <param name="args"></param>
		public static void PrintMessage(String m, params object[] args)
		{
			PrintMessage(false, m, args);
		}

		/// <summary>
		/// ステータスバーにも送るというフラグをつければ出来る
		/// </summary>
		/// <param name="status"></param>
		/// <param name="m"></param>
		/// <param name="args"></param>
		public static void PrintMessage(bool status, string m, params object[] args)
		{
			if (!form.Initialized)
				return;

			string s = String.Format(m, args);
			if (form.MessageEnabled)
			{
				form.SetMessage(s);
			}
			if (status)
			{
				form.SetStatusBar(s);
			}
		}

		/// <summary>
		/// char → byte に変換
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static byte[] ConvertStrToBytes(String str)
		{
			byte[][] buff = new byte[str.Length][];
			byte[] bBuff = new byte[str.Length];
			char[] cBuff = str.ToCharArray(0, str.Length);
			int index = 0;
			for (int i = 0; i < cBuff.Length; i++)
			{
				buff[i] = BitConverter.GetBytes(cBuff[i]);
				for (int j = 0; j < buff[i].Length - 1; j++)
				{
					bBuff[index + j] = buff[i][j];
				}
				index = index + buff[i].Length - 1;
			}
			return bBuff;
		}

		/// <summary>
		/// byte → char に変換
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static string ConvertBytesToStr(byte[] bytes, int length)
		{
			char[] cBuff = new char[length];
			for (int i = 0; i < length; i++)
			{
				cBuff[i] = Convert.ToChar(bytes[i]);
			}
			return new string(cBuff);
		}

		/// <summary>
		/// バイト配列の末尾にパディングされているゼロバイトを除去し、コピーを返す。
		/// すべてゼロバイトの場合 null を返す。
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static byte[] ChopBytes(byte[] bytes)
		{
			int zeroPaddingLength = 0;
			for (int i = bytes.Length; i > 0; i--)
			{
				if (bytes[i-1] != 0x00)
					break;
				zeroPaddingLength++;
			}
			
			if (zeroPaddingLength < bytes.Length)
			{
				byte[] cleanedBytes = new byte[bytes.Length - zeroPaddingLength];
				Array.Copy(bytes,0,cleanedBytes,0,bytes.Length - zeroPaddingLength);
				return cleanedBytes;
			}
			return null;
		}
	}
}
