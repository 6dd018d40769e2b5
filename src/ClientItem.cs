/*
 * Holds one client's address, port, client id, felica id and date, built from a separated text
 * line or from given values; isReady shows whether every field was set.
 */
using System;
using System.Net;

namespace FelicaTest
{
	public class ClientItem
	{
		public IPAddress ip;
		public int port;
		public int clientId;
		public long felicaId;
		public DateTime date;
		public bool isReady = false;

		public ClientItem(IPAddress ip, int port, string line, char[] separators)
		{
			if (line == null)
			{
				return;
			}

			string[] tokens = line.Split(separators);
			// Any other token count, such as "1,2" or "1,2,3,4", returns with all fields at
			// defaults and isReady false.
			if (tokens.Length != 3)
			{
				return;
			}
			int clientId;
			long felicaId;
			DateTime date;
			try
			{
				// A parse failure is logged and leaves isReady false.
				clientId = int.Parse(tokens[0]);
				felicaId = long.Parse(tokens[1]);
				date = DateTime.Parse(tokens[2]);
			}
			catch (Exception e)
			{
				Util.PrintMessage(e.ToString());
				return;
			}
			// Fields are set only after all three parses succeed, so a failed line never leaves a
			// partly filled item.
			this.ip = ip;
			this.port = port;
			this.clientId = clientId;
			this.felicaId = felicaId;
			this.date = date;
			isReady = true;
		}

		public ClientItem(IPAddress ip, int port, int clientId, int felicaId, DateTime date)
		{
			this.ip = ip;
			this.port = port;
			this.clientId = clientId;
			this.felicaId = felicaId;
			this.date = date;
			isReady = true;
		}
	}
}
