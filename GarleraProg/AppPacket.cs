using System;

namespace GarleraProg
{

	/// <summary>
	/// Ramka protokołu aplikacji, budowa ramki jak w BootPacket; kody nie pokrywają się z kodami bootloadera.
	/// </summary>
	public class AppPacket
	{

		/// <summary>
		/// Kody ramek aplikacji.
		/// </summary>
		public enum AppPacketCode : byte
		{
			Restart = 0x21,				//restart aplikacji do bootloadera
			BootloaderStarted = 0x22,	//bootloader uruchomiony
			Text = 0x23					//tekst od aplikacji
		}

		public AppPacketCode Code; //kod odebranej ramki
		public byte[] Payload; //dane odebranej ramki

		/// <summary>
		/// Budowa ramki do wysłania.
		/// </summary>
		/// <param name="address">adres urządzenia</param>
		/// <param name="code">kod ramki</param>
		/// <param name="data">dane, null gdy brak</param>
		public byte[] Build(byte address, AppPacketCode code, byte[] data)
		{
			return BootPacket.BuildFrame(address, (byte)code, data);
		}

		/// <summary>
		/// Rozbiór odebranej ramki, wypełnia Code i Payload.
		/// </summary>
		/// <param name="received">odebrane bajty</param>
		/// <param name="ignoreCrc">[true] => CRC ramki nie jest sprawdzane</param>
		/// <returns>[false] dla null, ramki za krótkiej, uszkodzonej lub z błędnym CRC.</returns>
		public bool Parse(byte[] received, bool ignoreCrc)
		{
			byte kod;
			byte[] dane;

			if (!BootPacket.ParseFrame(received, ignoreCrc, out kod, out dane)) return false;
			Code = (AppPacketCode)kod;
			Payload = dane;
			return true;
		}
	}

}
