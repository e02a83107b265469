using System;
using System.Threading;

namespace GarleraProg
{

	/// <summary>
	/// Zegar odmierzający timeout'y komunikacji; wywołanie zwrotne dostaje jako stan sam zegar.
	/// </summary>
	public class PeriodicTimer
	{
		public bool isPaused; //flaga ustawiana przez odbiorcę po upływie czasu

		private Timer zegar; //zegar systemowy odmierzający czas

		/// <summary>
		/// Konstruktor, zegar jest zatrzymany.
		/// </summary>
		/// <param name="callback">metoda wywoływana po upływie czasu</param>
		public PeriodicTimer(TimerCallback callback)
		{
			zegar = new Timer(callback, this, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Uruchomienie zegara, wywołanie co podany czas.
		/// </summary>
		/// <param name="milliseconds">okres[ms]</param>
		public void Start(int milliseconds)
		{
			zegar.Change(milliseconds, milliseconds);
		}

		/// <summary>
		/// Zatrzymanie zegara.
		/// </summary>
		public void Stop()
		{
			zegar.Change(Timeout.Infinite, Timeout.Infinite);
		}
	}

}
