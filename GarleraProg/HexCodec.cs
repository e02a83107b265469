using System;

namespace GarleraProg
{

	/// <summary>
	/// Zamiana tekstu rekordu Intel HEX na bajty.
	/// </summary>
	public static class HexCodec
	{

		/// <summary>
		/// Zamienia tekst rekordu (bez znaku :) na bajty, po dwie cyfry szesnastkowe na bajt.
		/// </summary>
		/// <param name="hex">tekst rekordu</param>
		/// <param name="count">ilość odczytanych bajtów</param>
		/// <returns>Tablica bajtów, pusta dla pustego tekstu.</returns>
		public static byte[] HexToBytes(string hex, out int count)
		{
			count = hex.Length / 2;
			byte[] bajty = new byte[count];

			for (int i = 0; i < count; i++)
			{
				bajty[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			}

			return bajty;
		}
	}

}
