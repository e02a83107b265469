using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using FT232;
using System.Runtime.InteropServices;
using System.IO;


namespace GarleraProg
{

	/// <summary>
	/// Klasa odpowiadająca za wszystkie operacje związane ze wgrywaniem plików hex.
	/// </summary>
	public class Controller
	{


		/// <summary>
		/// Timestamp is never assigned in this file, so listeners receive its default value.
		/// </summary>
		public class StatusEventArgs : EventArgs
		{
			public DateTime Timestamp;
			public string Message;
		}

		#region "delegaty"

		public delegate void StatusHandler(object sender, StatusEventArgs e);
		public delegate void ErrorHandler(object sender, StatusEventArgs e);

		#endregion
		#region "event-handlery"

		/// <summary>
		/// Petla invokes this and errorHandlers without a null check, so listeners must be added
		/// before any command is queued. Otherwise the invoke throws, the catch returns the loop to
		/// Idle, and nothing is reported.
		/// </summary>
		private StatusHandler statusHandlers;

		/// <summary>
		/// Dodanie odbiorcy komunikatów o stanie.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddStatusListener(StatusHandler d)
		{
			statusHandlers += d;
		}

		/// <summary>
		/// Usunięcie odbiorcy komunikatów o stanie.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void RemoveStatusListener(StatusHandler d)
		{
			statusHandlers -= d;
		}

		private ErrorHandler errorHandlers;

		/// <summary>
		/// Dodanie odbiorcy komunikatów o błędach.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddErrorListener(ErrorHandler d)
		{
			errorHandlers += d;
		}

		/// <summary>
		/// Usunięcie odbiorcy komunikatów o błędach.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void RemoveErrorListener(ErrorHandler d)
		{
			errorHandlers -= d;
		}

		#endregion

		private FT232BM device; //do urządzenia podłączonego przez USB
		/// <summary>
		/// Static, so every Controller shares one handle, and each constructor replaces it with a
		/// new event.
		/// </summary>
		private static IntPtr eventHandle; //uchwyt zdarzenia wymaganego przy pracy z FT232
		private Thread worker; //wątek w którym wysyłane są komunikaty do urządzenia
		private Queue commands; //kolejka komunikatów do wysłania
		private byte[] received; //bufor na bajty odebrane przez pętlę programu
		private bool dataReady; //flaga mówiąca o tym, że bufor zawiera poprawne dane
		private PeriodicTimer timeoutTimer;

		/// <summary>
		/// Funkcja ustawia określony obiekt w stan zwolniony.
		/// </summary>
		/// <param name="hEvent">uchwyt do zdarzenia</param>
		[DllImport("kernel32.dll")]
		private static extern void SetEvent(IntPtr hEvent);

		/// <summary>
		/// Funkcja sprawdza bieżący stan wybranego obiektu.
		/// </summary>
		/// <param name="hHandle">uchwyt zdarzenia</param>
		/// <param name="dwMilliseconds">interwał czasu[ms]</param>
		[DllImport("kernel32.dll")]
		private static extern Int64 WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds);

		//deklaracja wywoływanych w tej aplikacji funkcji eksportowanych przez biblioteki Windows
		[DllImport("newdev.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool UpdateDriverForPlugAndPlayDevicesW(int hwndParent, string HardwareId, string FullInfPath, uint InstallFlags, bool bRebootRequired);
		[DllImport("newdev.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr hwndParent, string HardwareId, string FullInfPath, uint InstallFlags, bool bRebootRequired);
		[DllImport("difxapi.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Auto)]
		private static extern uint DriverPackagePreinstallW(string DriverPackageInfPath, uint Flags);

		/// <summary>
		/// Funkcja tworzy lub otwiera nazwany lub nienazwany obiekt zdarzenia.
		/// </summary>
		/// <param name="lpEventAttributes">wskaźnik na strukturę w której zawarte są informacje o zabezpieczeniach, gdy == NULL to uchwyt nie jest dziedziczony</param>
		/// <param name="bManualReset">TRUE => manualny reset zdarzenia za pomocą funkcji ResetEvent, FALSE => funkcja WaitFor... powoduje reset zdarzenia</param>
		/// <param name="bInitialState">TRUE => stan początkowy = signaled, FALSE => stan początkowy = non-signaled</param>
		/// <param name="lpName">nazwa obiektu zdarzenia</param>
		/// <returns>Handle do obiektu zdarzenia. Jeżeli nie powiedzie się zwraca NULL</returns>
		[DllImport("kernel32.dll")]
		private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

		/// <summary>
		/// Beep
		/// </summary>
		[DllImport("Kernel32.dll")]
		public static extern Boolean Beep(int Freq, int Len);

		public int maxAddress; //najwyższy adres zajmowany przez odczytany plik hex

		public byte[] firmwareImage = null;

		/// <summary>
		/// Stan maszyny stanowej.
		/// </summary>
		private enum State : byte
		{
			Idle = 0,			//oczekiwanie
			SendingStart = 1,	//wysłano polecenie uruchomienia bootloadera
			CheckingCrc = 2,	//wysłano polecenie sprawdzenia CRC
			SendingBlock = 3,	//wysłano blok danych
			Finishing = 4,		//wysłano polecenie zakończenia ładowania
			RunningApp = 5		//wysłano polecenie restartu aplikacji
		}


		/// <summary>
		/// Przyjmowane polecenia w kolejce.
		/// </summary>
		public enum BootCommand : byte
		{
			NoCommand = 0,			//nie rób nic
			OpenDevice = 1,			//otwórz urządzenie i uruchom bootloader
			ComputeCrc = 2,			//oblicz CRC i zleć jego sprawdzenie
			FinishLoading = 3,		//zakończ ładowanie
			StartApplication = 4,	//uruchom aplikację
			Wait = 5				//czekaj
		}


		/// <summary>
		/// Konstruktor.
		/// </summary>
		public Controller()
		{
			device = new FT232BM();
			device.Zdarzenie += new FT232BM.USBEvent(readUSB);//podpięcie zdarzenia z FT232 do metody
			// Auto-reset and initially unsignalled. A SetEvent made while the loop is busy stays
			// set until the next wait consumes it, so a wake-up is not lost.
			eventHandle = CreateEvent(IntPtr.Zero, false, false, ""); //tworzenie uchwytu do obiektu zdarzenia
			worker = new System.Threading.Thread(new System.Threading.ThreadStart(Petla));//watek uruchamia Petla()
			worker.IsBackground = true;
			worker.Name = "komunikacja";
			worker.Start();//watek startuje jako watek w tle z nazwa komunikacja
			// Synchronized because EnqueueCommand runs on the caller's thread while Petla dequeues
			// on the worker.
			commands = Queue.Synchronized(new Queue());//kolejka do wiadomosci USB, dostępna z dwóch wątków
			timeoutTimer = new PeriodicTimer(new TimerCallback(TimeoutCallback));
			// 131072 bytes (128 KB). A record whose base plus offset reaches 131072 or more throws
			// IndexOutOfRangeException while loading.
			firmwareImage = new byte[131072];//bufor na wczytany hex=128KB
			maxAddress = 0;
		}


		/// <summary>
		/// Dodanie polecenia do kolejki.
		/// </summary>
		public void EnqueueCommand(BootCommand d)
		{
			commands.Enqueue(d);//dodanie komunikatu do kolejki
			SetEvent(eventHandle);//ustawienie zdarzenia, ktore zwalnia WaitForSingleObject
		}


		/// <summary>
		/// Sprawdzanie zgodności sumy kontrolnej pliku Hex.
		/// </summary>
		/// <param name="bufor">linia do sprawdzenia</param>
		/// <returns>Wynik sprawdzenia => [true] jeżeli suma zgodna | [false] jeżeli suma niezgodna.</returns>
		private Boolean CheckChecksum(byte[] bufor)
		{
			// byte addition wraps modulo 256. A valid record sums to zero including its checksum
			// byte, e.g. 00+00+00+01+FF = 0x100 -> 0.
			byte suma = 0;

			for (int i = 0; i < bufor.Length; i++)
			{
				suma += bufor[i];
			}

			return (suma == 0) ? true : false;
		}


		/// <summary>
		/// Wgrywanie pliku do pamięci.
		/// </summary>
		/// <param name="reader">Strumień z bajtami hex.</param>
		public void LoadHexFile(StreamReader reader)
		{
			string line = null; //linia ze strumienia
			string hexText = null; //wycięty tekst z linii
			int colonIndex = 0; //indeks znaku :
			uint lineCount = 0; //ilość linii pliku hex
			int i = 0; //iterator
			byte[] bytes = null; //bajty do wgrania
			int count = 0;	//ilość bajtów do wpisania
			int address; //adres w pamięci
			int baseAddress = 0; //bazowy adres pamięci
			int currentAddress = 0; //aktualny adres w pamięci

			//wyczyszczenie bufora na dane
			for (i = 0; i < firmwareImage.Length; i++)
			{
				// Addresses the file does not cover stay 0xFF, and these bytes are still sent in
				// blocks and included in the CRC.
				firmwareImage[i] = 0xff;
			}
			maxAddress = 0; //nowy plik - adres liczony od początku

			try
			{
				//wczytywanie kolejnych linii strumienia (= odczyt pliku hex)
				while ((line = reader.ReadLine()) != null)
				{
					lineCount++;
					// Without a colon IndexOf gives -1, so Substring(0) takes the whole line.
					colonIndex = line.IndexOf(':');//indeks pod którym znajduje się znak :
					hexText = line.Substring(colonIndex + 1); //wycinanie linii hex
					int byteCount = 0;

					bytes = HexCodec.HexToBytes(hexText, out byteCount); //wycięcie ze stringa znaków i przerobienie na bajty

					// A line that yields no bytes ends reading, and the following lines are
					// ignored.
					if (bytes.Length <= 0) break; //bład - koniec pliku
					if (!CheckChecksum(bytes))
					{
						// Only maxAddress is cleared. Bytes from earlier records of this file
						// remain in firmwareImage.
						maxAddress = 0;
						throw new Exception("Błąd sumy kontrolnej we wczytywanym pliku");
					} //suma nie równa 0 - błąd

					//sekwencja poleceń
					switch (bytes[3])
					{

						// Layout: bytes[0] count, bytes[1..2] big-endian offset, bytes[3] type,
						// data from bytes[4]. Types other than 0, 2 and 3 fall through the switch,
						// and no type ends the loop.
						case 0:		//dane do wpisania

							count = bytes[0];	//pobranie z tablicy ilości bajtów
							address = 256 * bytes[1] + bytes[2];	//adres w pamięci na którym zaczyna się lista
							currentAddress = baseAddress + address;	//adres w pamięci może być większy niż 0xFFFF
							//przepisywanie z tablicy ilości bajtów
							for (i = 0; i < count; i++)
							{
								// The offset wraps within the 64 KB segment, e.g. offset 0xFFFE
								// with 4 bytes writes base+0xFFFE, base+0xFFFF, base+0, base+1.
								currentAddress = baseAddress + (address + i) % 65536;
								firmwareImage[currentAddress] = bytes[i + 4];
							}//adres zwiększający się o 1 - reset do 0 po przekroczeniu 0xFFFF

							// After the loop i == count, so this is the last byte written: base
							// 0x10000, offset 0x20, 3 bytes -> 0x10022.
							currentAddress = baseAddress + (address + i - 1) % 65536;
							if (currentAddress > maxAddress)
							{
								maxAddress = currentAddress;
							}	//aktualny adres w pamięci

							break;
						case 2:		//adres bazowy

							count = bytes[0];
							address = 256 * bytes[1] + bytes[2];
							baseAddress = 256 * bytes[4] + bytes[5];

							// Segment value times 16: 0x1000 -> base 0x10000.
							baseAddress <<= 4;

							break;
						case 3:		//koniec pliku

							break;
					}
				}

				// The reader is closed on success and on error, so the caller must not reuse it.
				reader.Close();
			}

			catch (Exception ex)
			{
				reader.Close();
				throw ex;
			}
		}


		/// <summary>
		/// Plik hex jako string.
		/// </summary>
		/// <param name="text">Plik hex w formie stringa.</param>
		public void LoadHexText(string text)
		{
			string line = null; //linia ze strumienia
			string hexText = null; //wycięty tekst z linii
			int colonIndex = 0; //indeks znaku :
			uint lineCount = 0; //ilość linii pliku hex
			int i = 0; //iterator
			byte[] bytes = null; //bajty do wgrania
			// Same parsing as LoadHexFile; HexPutsBytesAtTheirAddresses expects both to give the
			// same image, so keep them in step.
			StringReader reader = new StringReader(text);//tworzony strumien z pliku hex
			int count = 0;	//ilość bajtów do wpisania
			int address; //adres w pamięci
			int baseAddress = 0; //bazowy adres pamięci
			int currentAddress = 0; //aktualny adres w pamięci

			//wyczyszczenie bufora na dane
			for (i = 0; i < firmwareImage.Length; i++)
			{
				firmwareImage[i] = 0xff;
			}
			maxAddress = 0; //nowy plik - adres liczony od początku

			try
			{
				//wczytywanie kolejnych linii strumienia (= odczyt pliku hex)
				while ((line = reader.ReadLine()) != null)
				{
					lineCount++;
					colonIndex = line.IndexOf(':');//indeks pod którym znajduje się znak :
					hexText = line.Substring(colonIndex + 1); //wycinanie linii hex
					int byteCount = 0;

					bytes = HexCodec.HexToBytes(hexText, out byteCount); //wycięcie ze stringa znaków i przerobienie na bajty

					if (bytes.Length <= 0) break; //bład - koniec pliku
					if (!CheckChecksum(bytes))
					{
						maxAddress = 0;
						throw new Exception("Błąd sumy kontrolnej we wczytywanym pliku");
					} //suma nie równa 0 - błąd

					//sekwencja poleceń
					switch (bytes[3])
					{

						case 0:		//dane do wpisania

							count = bytes[0];	//pobranie z tablicy ilości bajtów
							address = 256 * bytes[1] + bytes[2];	//adres w pamięci na którym zaczyna się lista
							currentAddress = baseAddress + address;	//adres w pamięci może być większy niż 0xFFFF
							//przepisywanie z tablicy ilości bajtów
							for (i = 0; i < count; i++)
							{
								currentAddress = baseAddress + (address + i) % 65536;
								firmwareImage[currentAddress] = bytes[i + 4];
							}//adres zwiększający się o 1 - reset do 0 po przekroczeniu 0xFFFF

							currentAddress = baseAddress + (address + i - 1) % 65536;
							if (currentAddress > maxAddress)
							{
								maxAddress = currentAddress;
							}	//aktualny adres w pamięci

							break;
						case 2:		//adres bazowy

							count = bytes[0];
							address = 256 * bytes[1] + bytes[2];
							baseAddress = 256 * bytes[4] + bytes[5];
							baseAddress <<= 4;

							break;
						case 3:		//koniec pliku

							break;
					}
				}

				reader.Close();//zamknięcie strumienia danych
			}

			catch (Exception ex)
			{
				reader.Close();//zamknięcie strumienia danych
				throw ex;
			}
		}


		/// <summary>
		/// Metoda obsługi zdarzenia - odbiór danych USB.
		/// </summary>
		/// <param name="sender">FT232BM - źródło zdarzenia.</param>
		/// <param name="e">Bajty odebrane z urządzenia.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void readUSB(object sender, FT232BM.Argument e)
		{
			// Empty frames neither replace the buffer nor wake the loop.
			if (e.dane.Length > 0)
			{
				received = e.dane;
				dataReady = true;
				SetEvent(eventHandle);
				e.dane = null;
			}
		}


		/// <summary>
		/// Metoda wyzwalana zdarzeniem timeout.
		/// </summary>
		/// <param name="state">PeriodicTimer - źródło zdarzenia.</param>
		private static void TimeoutCallback(object state)
		{
			// The cast requires the timer's state object to be the PeriodicTimer itself.
			PeriodicTimer timer = (PeriodicTimer)state;
			// isPaused is the flag Petla polls to detect a timeout; SetEvent then wakes the loop
			// so it sees it.
			timer.isPaused = true;
			timer.Stop();
			SetEvent(eventHandle);
		}


		/// <summary>
		/// Wątek pomocniczy.
		/// </summary>
		private void Petla()
		{
			State stan = State.Idle;
			BootCommand polecenie = BootCommand.NoCommand;
			byte timeout = 0; //licznik timeout'ów
			BootPacket pakiet;
			BootPacket odpowiedz = new BootPacket();
			AppPacket pakietAplikacji;
			AppPacket odpowiedzAplikacji = new AppPacket();

			Boolean koniec = false;//flaga końca
			byte[] bufor = null; //bufor danych do wysłania
			int i = 0; //iterator
			int crc = 0; //suma kontrolna obrazu
			UInt32 address = 0;//adres
			StatusEventArgs komunikat = null;

			// koniec is never set, so the loop runs for the thread's lifetime; as a background
			// thread it ends with the process.
			while (!koniec)
			{
				try
				{
					// Commands are taken only in Idle, so each one waits until the previous has
					// been answered or has timed out.
					if (stan == State.Idle && commands.Count != 0)
					{
						polecenie = (BootCommand)commands.Dequeue();
					} //jest polecenie w kolejce

					if (polecenie == BootCommand.NoCommand)
					{
						// Woken by EnqueueCommand, readUSB or TimeoutCallback.
						WaitForSingleObject(eventHandle, System.Threading.Timeout.Infinite); //watek czeka na polecenie, dane lub timeout
					}

					//sprawdzenie czy są dane z urządzenia
					if (dataReady && stan != State.Idle)
					{
						dataReady = false;

						if (stan == State.RunningApp)
						{
							// In RunningApp replies are parsed as AppPacket, otherwise as
							// BootPacket. Unparsed or unhandled codes leave the timer running, so
							// the request is resent.
							if (odpowiedzAplikacji.Parse(received, false))
							{
								switch (odpowiedzAplikacji.Code)
								{
									case AppPacket.AppPacketCode.Text:
										timeoutTimer.Stop(); //zatrzymanie timeout'a
										timeout = 0x00; //zerowanie timeout'a
										ASCIIEncoding ascii = new ASCIIEncoding();//kodowanie ASCII do stringa z bajtów
										komunikat = new StatusEventArgs();
										komunikat.Message = ascii.GetString(odpowiedzAplikacji.Payload);
										statusHandlers.Invoke(this, komunikat);
										stan = State.Idle; //RESET maszyny stanowej
										break;

									case AppPacket.AppPacketCode.BootloaderStarted:
										timeoutTimer.Stop(); //zatrzymanie timeout'a
										timeout = 0x00; //zerowanie timeout'a
										stan = State.Idle; //RESET maszyny stanowej
										komunikat = new StatusEventArgs();
										komunikat.Message = "Uruchomiono Bootloader";
										statusHandlers.Invoke(this, komunikat);
										break;
								}
							}
						}
						else if (odpowiedz.Parse(received, false))
						{
							switch (odpowiedz.Code)
							{
								case BootPacket.PacketCode.Text:
									timeoutTimer.Stop(); //zatrzymanie timeout'a
									timeout = 0x00; //zerowanie timeout'a
									stan = State.Idle; //RESET maszyny stanowej
									ASCIIEncoding ascii = new ASCIIEncoding();//kodowanie ASCII do stringa z bajtów
									komunikat = new StatusEventArgs();
									komunikat.Message = ascii.GetString(odpowiedz.Payload);
									statusHandlers.Invoke(this, komunikat);
									break;
								case BootPacket.PacketCode.Ready:
									timeoutTimer.Stop(); //zatrzymanie timeout'a
									timeout = 0x00; //zerowanie timeout'a
									stan = State.SendingBlock;
									address = 0;
									bufor = new byte[2 + 256];
									// The device receives half the byte address, little-endian:
									// byte address 0x200 -> word 0x100 -> bytes 00 01.
									bufor[0] = (byte)((address / 2) % 256);
									bufor[1] = (byte)((address / 2) / 256);
									for (i = 0; i < 256; i++)
									{
										bufor[i + 2] = firmwareImage[i];
									}
									address += 256; //wysyłanie pierwszego bloku hex'a
									pakiet = new BootPacket();
									device.write(pakiet.Build(0, BootPacket.PacketCode.WriteBlock, bufor));
									pakiet = null;
									timeoutTimer.Start(1750); //uruchomienie timeout'a
									break;
								// address already holds the start of the next block, so blocks are
								// sent while that start is at or below maxAddress.
								case BootPacket.PacketCode.BlockAck:
									timeoutTimer.Stop(); //zatrzymanie timeout'a
									timeout = 0x00; //zerowanie timeout'a
									if (address > maxAddress)
									{
										// After the file's blocks, the block at 122624 is sent
										// once. It spans 122624..122879 and so carries the CRC
										// bytes at 122878/122879, e.g. maxAddress 0x10022 ends at
										// block 65536 and then jumps to 122624.
										if (maxAddress < 122624)
										{
											address = 122624;
											bufor[0] = (byte)((address / 2) % 256);
											bufor[1] = (byte)((address / 2) / 256);
											for (i = 0; i < 256; i++)
											{
												bufor[i + 2] = firmwareImage[address + i];
											}
											address += 256;
											// Overwritten so the next ack finishes. After an
											// upload maxAddress no longer holds the file's last
											// address until a file is reloaded.
											maxAddress = 122624;
											pakiet = new BootPacket();
											device.write(pakiet.Build(0, BootPacket.PacketCode.WriteBlock, bufor));
											pakiet = null;
											timeoutTimer.Start(1750); //uruchomienie timeout'a
										}
										else
										{
											komunikat = new StatusEventArgs();
											komunikat.Message = "Ladowanie zakonczone";
											statusHandlers.Invoke(this, komunikat);
											stan = State.Finishing;
											pakiet = new BootPacket();
											device.write(pakiet.Build(0, BootPacket.PacketCode.Finish, null));
											pakiet = null;
											timeoutTimer.Start(100); //uruchomienie timeout'a
										}
									}
									else
									{
										bufor[0] = (byte)((address / 2) % 256);
										bufor[1] = (byte)((address / 2) / 256);
										for (i = 0; i < 256; i++)
										{
											bufor[i + 2] = firmwareImage[address + i];
										}
										address += 256;
										pakiet = new BootPacket();
										device.write(pakiet.Build(0, BootPacket.PacketCode.WriteBlock, bufor));
										pakiet = null;
										timeoutTimer.Start(1750); //uruchomienie timeout'a
									}
									break;
								case BootPacket.PacketCode.AppStarted:
									timeoutTimer.Stop();
									timeout = 0;
									komunikat = new StatusEventArgs();
									komunikat.Message = "Uruchomiono Aplikacje";
									statusHandlers.Invoke(this, komunikat);
									stan = State.Idle;
									break;
								default:
									break;
							}
						}
					}

					lock (this) { if (!dataReady) received = null; } //dane odebrane w trakcie przebiegu czekają na następny

					//timeouty
					if (timeoutTimer.isPaused && stan != State.Idle)
					{
						// Each timeout resends the current state's request; the counter resets on
						// any handled reply.
						timeoutTimer.isPaused = false;
						//timeout
						if (++timeout == 5)
						{
							// The fifth consecutive timeout abandons the operation and discards
							// all queued commands.
							timeout = 0;
							stan = State.Idle;
							commands.Clear();
							komunikat = new StatusEventArgs();
							komunikat.Message = "Timeout";
							errorHandlers.Invoke(this, komunikat);
						}
						else
						{

							switch (stan)
							{
								case State.SendingStart:

									pakiet = new BootPacket();
									device.write(pakiet.Build(0, BootPacket.PacketCode.StartBootloader, bufor));
									pakiet = null;
									timeoutTimer.Start(150);
									break;

								case State.CheckingCrc:

									pakiet = new BootPacket();
									device.write(pakiet.Build(0, BootPacket.PacketCode.CheckCrc, null));
									pakiet = null;
									timeoutTimer.Start(4000);
									break;

								case State.SendingBlock:

									pakiet = new BootPacket();
									device.write(pakiet.Build(0, BootPacket.PacketCode.WriteBlock, bufor));
									pakiet = null;
									timeoutTimer.Start(1750);
									break;

								case State.Finishing:

									pakiet = new BootPacket();
									device.write(pakiet.Build(0, BootPacket.PacketCode.Finish, null));
									pakiet = null;
									timeoutTimer.Start(100);
									break;

								case State.RunningApp:

									pakietAplikacji = new AppPacket();
									device.write(pakietAplikacji.Build(0, AppPacket.AppPacketCode.Restart, null));
									pakietAplikacji = null;
									timeoutTimer.Start(100);
									break;
							}
						}
					}

					//wysyłanie poleceń z kolejki
					switch (polecenie)
					{
						case BootCommand.OpenDevice:

							polecenie = BootCommand.NoCommand;
							stan = State.SendingStart;
							// polecenie is already cleared, so a throwing Open drops this command
							// instead of retrying it.
							device.Open(0);
							device.start_device();
							pakiet = new BootPacket();
							device.write(pakiet.Build(0, BootPacket.PacketCode.StartBootloader, null)); //zapis danych w formie bajtów
							pakiet = null;
							timeoutTimer.Start(100); //restart timeout'a
							break;

						case BootCommand.ComputeCrc:

							polecenie = BootCommand.NoCommand;
							// The file must end before 122878, or its bytes would be overwritten
							// by the CRC.
							if (maxAddress >= 122878)
							{
								komunikat = new StatusEventArgs();
								komunikat.Message = "Hex jest zbyt duży, aby zabezpieczyć go CRC !";
								errorHandlers.Invoke(this, komunikat);
							}
							else
							{
								stan = State.CheckingCrc;
								device.Open(0);
								device.start_device();
								pakiet = new BootPacket();
								// CRC over bytes 0..122877 (offset, count), stored big-endian just
								// after. It changes the image, so ComputeCrc must precede
								// OpenDevice for the upload to carry it.
								crc = BootPacket.CalculateCrc(firmwareImage, 0, 122878);
								firmwareImage[122878] = (byte)(crc / 256);
								firmwareImage[122879] = (byte)(crc % 256);
								device.write(pakiet.Build(0, BootPacket.PacketCode.CheckCrc, null));
								pakiet = null;
								timeoutTimer.Start(4000); //restart timeout'a
							}
							break;

						// Only takes one pass of the loop; the next command is dequeued on the
						// following pass.
						case BootCommand.Wait:

							polecenie = BootCommand.NoCommand;
							break;

						case BootCommand.FinishLoading:

							polecenie = BootCommand.NoCommand;
							stan = State.Finishing;
							device.Open(0);
							device.start_device();
							pakiet = new BootPacket();
							device.write(pakiet.Build(0, BootPacket.PacketCode.Finish, null));
							pakiet = null;
							timeoutTimer.Start(100); //restart timeout'a
							break;

						case BootCommand.StartApplication:

							polecenie = BootCommand.NoCommand;
							stan = State.RunningApp;
							device.Open(0);
							device.start_device();
							pakietAplikacji = new AppPacket();
							device.write(pakietAplikacji.Build(0, AppPacket.AppPacketCode.Restart, null));
							pakietAplikacji = null;
							timeoutTimer.Start(100); //restart timeout'a

							break;
					}

					// Runs after every pass ending in Idle; each command reopens device 0 itself.
					if (stan == State.Idle) { device.stop_device(); device.Close(); }
				}
				catch (Exception e)
				{
					stan = State.Idle;
					// Any exception returns the loop to Idle, but only these three messages reach
					// the error listeners.
					if (e.Message == "FT_IO_ERROR" || e.Message == "FT_INVALID_HANDLE" || e.Message == "FT_DEVICE_NOT_FOUND")
					{
						komunikat = new StatusEventArgs();
						komunikat.Message = e.Message;
						errorHandlers.Invoke(this, komunikat);
					}
				}
			}
		}//koniec Petla
	}

}
