using System;
using System.IO;
using GarleraProg;

namespace GarleraProg.Example
{

	/// <summary>
	/// Przykład: wczytanie pliku hex (jawnego lub zaszyfrowanego Cipher.EncryptFile) i wykonanie poleceń Controller'a.
	/// Użycie: plik.hex [hasło] polecenie...
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Exit codes: 2 bad arguments, 1 file not loaded, 0 after Enter.
		/// </summary>
		public static int Main(string[] args)
		{
			//bez hasła drugi argument jest już poleceniem
			int pierwszePolecenie = (args.Length > 1 && !Enum.IsDefined(typeof(Controller.BootCommand), args[1])) ? 2 : 1;
			// A password spelled exactly like a command name (case-sensitive) is taken as a
			// command.
			if (args.Length <= pierwszePolecenie)
			{
				Console.Error.WriteLine("Użycie: plik.hex [hasło] polecenie... (polecenia: " + string.Join(", ", Enum.GetNames(typeof(Controller.BootCommand))) + ")");
				return 2;
			}
			for (int i = pierwszePolecenie; i < args.Length; i++)
			{
				if (!Enum.IsDefined(typeof(Controller.BootCommand), args[i]))
				{
					Console.Error.WriteLine("Nieznane polecenie: " + args[i]);
					return 2;
				}
			}

			Controller kontroler = new Controller();
			kontroler.AddStatusListener((sender, e) => Console.WriteLine(e.Message));
			kontroler.AddErrorListener((sender, e) => Console.WriteLine("Błąd: " + e.Message));

			try
			{
				// Both branches hand the reader to LoadHexFile, which closes it.
				StreamReader reader = (pierwszePolecenie == 2) ? new StreamReader(Cipher.DecryptFileToStream(args[0], args[1])) : new StreamReader(args[0]);
				kontroler.LoadHexFile(reader);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Błąd: " + ex.Message);
				return 1;
			}

			for (int i = pierwszePolecenie; i < args.Length; i++)
			{
				kontroler.EnqueueCommand(Enum.Parse<Controller.BootCommand>(args[i]));
			}

			// Commands run on the Controller's background thread, so returning here ends them
			// unfinished.
			Console.ReadLine(); //koniec po Enter lub zamknięciu wejścia
			return 0;
		}
	}

}
