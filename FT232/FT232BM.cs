/*
 * Wraps the FTD2XX driver so an FTDI USB-to-serial device can be listed, opened by index,
 * configured, written to and read from. The constructor and ConfigurationDevice rebuild the
 * driver's device list. Open then stores the handle, records the serial numbers and applies the
 * default line settings. start_device runs a background thread that waits on a Win32 event, which
 * the driver signals when bytes arrive; the thread reads the queued bytes and hands them to
 * Zdarzenie subscribers. stop_device raises the exit flag, wakes that thread and joins it. Open
 * must succeed before write, Reset or start_device, since they all pass the stored handle.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Threading;
using System.Runtime.CompilerServices;

namespace FT232
{
    public class FT232BM
    {


        /// <summary>
        /// Driver status codes, numbered upward from 0 in this order; their names become the text
        /// of the exceptions thrown below.
        /// </summary>
        private enum DRIVERs_ERROR_CODE : uint
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR
        }

        /// <summary>
        /// The sender is the FT232BM instance that read the data, and e carries the bytes.
        /// </summary>
        public delegate void USBEvent(object zrodlo, Argument e);
        public class Argument : EventArgs {

            /// <summary>
            /// The array is sized to the queue length reported by FT_GetStatus. If FT_Read returns
            /// fewer bytes, the trailing entries stay zero, because the array is passed on
            /// unchanged.
            /// </summary>
            public byte[] dane;
            public Argument(uint rozmiar_danych) {
                dane = new byte[rozmiar_danych];
            }
        }

        /// <summary>
        /// A snapshot filled by ConfigurationDevice: serials_tab has number_devices entries, and an
        /// entry is null where the serial lookup failed.
        /// </summary>
        public struct DevicesInfo
        {
            public uint number_devices;
            public string[] serials_tab;

        }

        /// <summary>
        /// Handlers run on the reader thread started by start_device, not on the thread that called
        /// it.
        /// </summary>
        public event USBEvent Zdarzenie;

        /// <summary>
        /// Bit flags and setting values passed to the driver, combined with OR where needed; for
        /// example FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER gives 0x40000001.
        /// </summary>
        private const uint FT_LIST_NUMBER_ONLY = 0x80000000;
        private const uint FT_LIST_BY_INDEX = 0x40000000;
        private const uint FT_LIST_ALL = 0x20000000;
        private const uint  FT_EVENT_RXCHAR = 0x00000001 ;
        private const uint  FT_EVENT_MODEM_STATUS = 0x00000002 ;
        private const uint  FT_EVENT_LINE_STATUS = 0x00000004;
        private const byte FT_BITS_8 = 8 ;
        private const byte FT_BITS_7 = 7 ;
        private const byte FT_BITS_6 = 6 ;
        private const byte FT_BITS_5 = 5 ;
        private const byte FT_STOP_BITS_1 = 0 ;
        private const byte FT_STOP_BITS_1_5 = 1 ;
        private const byte FT_STOP_BITS_2 = 2 ;
        private const byte FT_PARITY_NONE = 0 ;
        private const byte FT_PARITY_ODD = 1 ;
        private const byte FT_PARITY_EVEN = 2 ;
        private const byte FT_PARITY_MARK = 3 ;
        private const byte FT_PARITY_SPACE = 4 ;
        private const ushort FT_FLOW_NONE = 0x0000 ;
        private const ushort FT_FLOW_RTS_CTS = 0x0100;
        private const ushort  FT_FLOW_DTR_DSR = 0x0200;
        private const ushort FT_FLOW_XON_XOFF = 0x0400 ;
        private const uint FT_OPEN_BY_SERIAL_NUMBER = 0x00000001;
        private const uint FT_OPEN_BY_DESCRIPTION = 0x00000002 ;


        /// <summary>
        /// Every driver import returns a status code, and each takes the handle as the uint that
        /// FT_Open wrote.
        /// </summary>
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_ListDevices(System.IntPtr pvArg1, System.IntPtr pvArg2, uint dwFlags);//zwraca liczbe urzadzen FT232
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_Open(int deviceNumber, ref uint handle);//otwiera urzadzenie o podanym numerze
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_Close(uint handle);//Zamyka uchwyt urzadzenia ,
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_Read(uint handle, [MarshalAs(UnmanagedType.LPArray)]byte[] lpBuffer, uint dwBytesToRead, ref uint lpBytesReturned);//Odczyt danych z portu szeregowego,
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_Write(uint handle, [MarshalAs(UnmanagedType.LPArray)]byte[] lpBuffer, uint dwBytesToWrite, ref uint lpBytesWritten);//Zapis danych do portu szeregowego,
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_ResetDevice(uint handle);//Reset urzadzenia FT232BM przez FTDI,
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetBaudRate(uint handle, uint BaudRate);//Ustawia szybkosc transmisji w symbolach na sekunde(bodach),
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetDivisor(uint handle, ushort Divisor);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetDataCharacteristics(uint handle, byte BitsPerSymbol, byte StopBits, byte Parity);//Ustawia BitsPerSymbol bits na symbol ,liczbe bitow stopu, CTS i parzystosc,
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetFlowControl(uint handle, ushort FlowControl, byte XON, byte XOFF);//Ustawia sterowanie przeplywem,
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetDtr(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_ClrDtr(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetRts(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_ClrRts(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetBreakOn(uint handle);//set ft_232bm tx  to 0 wykorzytywane w~trybie binarnym
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetBreakOff(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_GetStatus(uint handle, ref uint RxBytes, ref uint TxBytes, ref uint Event);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetEventNotification(uint handle, uint EventMask, System.IntPtr Event);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetWaitMask(uint handle, uint Mask);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_WaitOnMask(uint handle, uint Mask);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_SetResetPipeRetryCount(uint handle, uint dwCount);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_StopInTask(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_RestartInTask(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_ResetPort(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_CyclePort(uint handle);
        [DllImport("FTD2XX.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        private static extern DRIVERs_ERROR_CODE FT_CreateDeviceInfoList(ref uint lpdwNumDevs);
        /// <summary>
        /// kernel32 event functions; the event created with them is the one FT_SetEventNotification
        /// signals and the reader thread waits on.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern System.IntPtr CreateEvent(System.IntPtr lpEventAttributes, bool  bManualReset,  bool bInitialState, string  lpName);
        [DllImport("kernel32.dll")]
        private static extern void SetEvent(IntPtr hEvent);
        [DllImport("kernel32.dll")]
        private static extern long WaitForSingleObject(System.IntPtr hHandle, int  dwMilliseconds);

        /// <summary>
        /// Device count shared by the constructor, Number_devices_in_system and
        /// ConfigurationDevice; each driver list call overwrites it.
        /// </summary>
        private uint number = 0;
        /// <summary>
        /// Reader thread from the last start_device; stop_device joins it.
        /// </summary>
        private Thread Watek = null;
        /// <summary>
        /// Event handle created once by the reader thread and reused for later starts.
        /// </summary>
        private IntPtr oczekuj;
        /// <summary>
        /// Exit flag: start_device clears it, stop_device sets it, and the reader loop tests it on
        /// each pass.
        /// </summary>
        private bool wyjscie;
        /// <summary>
        /// Holds the last driver status. Calls on both the caller's thread and the reader thread
        /// overwrite it, and the public methods test it right after their own call.
        /// </summary>
        private DRIVERs_ERROR_CODE FTstatus;
        /// <summary>
        /// Filled by FT_GetStatus in the reader loop; the receive count is also reused as FT_Read's
        /// returned-byte count.
        /// </summary>
        private uint liczba_bajtow_rxd;
        private uint liczba_bajtow_txd;
        private uint status;
        /// <summary>
        /// Zero until Open succeeds.
        /// </summary>
        private uint handle;

        private DevicesInfo ConfigDevice;

    #region Konstruktory
        public FT232BM()
        {
            handle = 0;
            liczba_bajtow_rxd = 0;
            liczba_bajtow_txd = 0;
            status = 0;
            ConfigDevice = new DevicesInfo();

            FTstatus = new DRIVERs_ERROR_CODE();
            FTstatus = DRIVERs_ERROR_CODE.FT_OK;

            // The status of this first list call is stored but not checked, so construction never
            // throws.
            FTstatus = FT_CreateDeviceInfoList(ref number);
        }
    #endregion

    #region Metody
        public uint Number_devices_in_system 
        {
            get
            {
                // The list is rebuilt on every get, so devices plugged in since the last call are
                // counted. A driver error is returned as 0, the same value as no devices attached.
                FTstatus = FT_CreateDeviceInfoList(ref number);
                if (FTstatus != DRIVERs_ERROR_CODE.FT_OK)
                {
                    return 0;
                }
                return number;
            }
        }

        /// <summary>
        /// Sprawdza, czy urzadzenie odpowiada na zapytanie o stan
        /// </summary>
        public bool IsOpen
        {
            get
            {
                uint odebrane = 0;
                uint nadane = 0;
                uint zdarzenia = 0;
                // Only the status matters: true when the driver accepts the stored handle. The
                // three counts are discarded.
                FTstatus = FT_GetStatus(handle, ref odebrane, ref nadane, ref zdarzenia);
                if (FTstatus != DRIVERs_ERROR_CODE.FT_OK)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The parameter hides the field of the same name; the field is refreshed by
        /// ConfigurationDevice afterwards.
        /// </summary>
        public bool Open(int number)
        {
            handle = 0;
            FTstatus = FT_Open(number, ref handle);
            if (FTstatus != DRIVERs_ERROR_CODE.FT_OK)
            {
                // The message is the enum name, for example "FT_DEVICE_NOT_FOUND".
                throw new Exception(FTstatus.ToString());
            }
            // The device list is refreshed first and the defaults are applied second. Neither
            // step's status is checked, so Open either throws here or returns true.
            this.ConfigurationDevice();
            this.DefaultConfigurationDevice();
            return true;
        }


        /// <summary>
        /// Zamyka port szeregowy
        /// </summary>
        public void Close()
        {
            // The close status is not checked. The device list is refreshed after the handle is
            // released.
            FTstatus = FT_Close(handle);
            this.ConfigurationDevice();
        }


        /// <summary>
        /// Resetuje układ FT232BM
        /// </summary>
        public void Reset()
        {
            FTstatus = FT_ResetDevice(handle);
            if (FTstatus != DRIVERs_ERROR_CODE.FT_OK)
            {
                throw new Exception(FTstatus.ToString());
            }
        }


        public void write(byte[] data)
        {

            // The driver's count of bytes sent is written here but not used; only the status
            // decides success.
            uint wyslane_bajty = 0;


            // The whole array is sent in one call, so a null array fails at data.Length before the
            // driver is reached.
            FTstatus = FT_Write(handle, data, (uint)data.Length, ref wyslane_bajty);
            if (FTstatus != DRIVERs_ERROR_CODE.FT_OK)
            {
                throw new Exception(FTstatus.ToString());
            }
        }


        /// <summary>
        /// Odczytuje liczbe zainstalowanych urzadzen i ich numery seryjne
        /// </summary>
        private void ConfigurationDevice()
        {

            FTstatus = FT_CreateDeviceInfoList(ref number);
            ConfigDevice.number_devices = number;
            // With zero devices the array is empty and the loop below does not run.
            ConfigDevice.serials_tab = new string[ConfigDevice.number_devices];

            // One 64-byte unmanaged buffer is reused for every index; the driver writes a
            // null-terminated ANSI serial into it.
            IntPtr Numer_seryjny = System.Runtime.InteropServices.Marshal.AllocHGlobal(64);
            for (uint i = 0; i < number; i++)
            {

                // With FT_LIST_BY_INDEX the first argument carries the index itself, cast to a
                // pointer, not an address.
                FTstatus = FT_ListDevices((IntPtr)i, Numer_seryjny, FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER);
                // On a failed call the buffer holds nothing valid, so that serial stays null.
                if (FTstatus == DRIVERs_ERROR_CODE.FT_OK)
                    ConfigDevice.serials_tab[i] = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(Numer_seryjny);

            }
            // Freed once, after every index has been copied into a managed string.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(Numer_seryjny);

        }

        /// <summary>
        /// Konfiguruje parametry transmisji szeregowej
        /// </summary>
        private void DefaultConfigurationDevice()
        {

            // Defaults are 230400 baud, 8 data bits, 1 stop bit, no parity and no flow control.
            // Each status overwrites the one before, so only the flow-control result is left in
            // FTstatus.
            FTstatus = FT_SetBaudRate(handle, 230400);
            FTstatus = FT_SetDataCharacteristics(handle, FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
            // The XON and XOFF characters are 0 because no software flow control is selected.
            FTstatus = FT_SetFlowControl(handle, FT_FLOW_NONE, 0, 0);

        }


        /// <summary>
        /// Wątek po odbiorze danych
        /// </summary>
        private void WATEK()
        {
            // The event is auto-reset and created once, on the first start, and kept for later
            // starts; a signal left by an earlier stop_device only wakes the first wait early.
            if (oczekuj == IntPtr.Zero)
                oczekuj = CreateEvent(System.IntPtr.Zero, false, false, "");
            // Each pass re-arms receive notification, blocks, checks the queue and reads whatever
            // is waiting.
            while (!wyjscie)
            {
                FTstatus = FT_SetEventNotification(handle, FT_EVENT_RXCHAR, oczekuj);
                // -1 means wait without timeout; only a received character or the SetEvent in
                // stop_device wakes the thread.
                WaitForSingleObject(oczekuj, -1);
                // The receive count decides whether to read. When stop_device's signal arrives
                // with an empty queue, the count is 0, nothing is read, and the loop exits on the
                // flag.
                FTstatus = FT_GetStatus(handle, ref liczba_bajtow_rxd, ref liczba_bajtow_txd, ref status);
                if (liczba_bajtow_rxd > 0)
                {
                    Argument ARG = new Argument(liczba_bajtow_rxd);
                    // The same field is both the requested length and the output count, so
                    // afterwards it holds the number of bytes actually read, for example 5
                    // requested and 3 returned gives 3.
                    FTstatus = FT_Read(handle, ARG.dane, liczba_bajtow_rxd, ref liczba_bajtow_rxd);
                    // Copying the delegate first keeps a handler that unsubscribes between the
                    // null test and the call from causing a null invocation.
                    USBEvent odbiorca = Zdarzenie;
                    if (liczba_bajtow_rxd > 0 && odbiorca != null)
                        odbiorca(this, ARG);
                }
            }
        }


        /// <summary>
        /// Rozpoczyna watek obslugujacy odbiop danych
        /// </summary>
        public void start_device()
        {
            // Cleared before the thread starts, so the new loop's first test sees false.
            wyjscie = false;
            Watek = new Thread(this.WATEK);
            // A background thread does not keep the process running after the foreground threads
            // end.
            Watek.IsBackground = true;
            Watek.Start();
        }

        /// <summary>
        /// Konczy watek
        /// </summary>
        public void stop_device()
        {
            // The flag is set before the signal, so the woken thread sees it on its next loop
            // test.
            wyjscie = true;
            // Wakes the reader thread from its infinite wait even when no data has arrived.
            SetEvent(oczekuj);
            // Waits for the reader thread to leave, so a start_device that follows cannot clear
            // the flag before that thread has seen it.
            if (Watek != null && Watek != Thread.CurrentThread)
                Watek.Join();
        }

    #endregion

}
}
