using System;
using System.IO;

namespace GarleraProg
{
    public class Cipher
    {
        private static readonly byte[] Salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                           0x00, 0x00, 0x00, 0x00, 0x00 };

        public Cipher() { }
        /// <summary>
        /// Szyfrowanie tablicy bajtów znaną kombinacją klucza i wektora inicjującego
        /// </summary>
        /// <param name="dane">Tablica bajtów do zaszyfrowania</param>
        /// <param name="klucz">Klucz</param>
        /// <param name="wektor">Wektor inicjalizujący</param>
        /// <returns>Tablica z szyfrogramem</returns>
        public static byte[] EncryptBytes(byte[] dane, byte[] klucz, byte[] wektor)
        {
            //Utworzenie kontenera na szyfrogram
            MemoryStream wynik = new MemoryStream();
            System.Security.Cryptography.Rijndael algorytm = System.Security.Cryptography.Rijndael.Create();

            //Szyfrowanie
            algorytm.Key = klucz;
            algorytm.IV = wektor;
            System.Security.Cryptography.CryptoStream szyfr = new System.Security.Cryptography.CryptoStream(wynik, algorytm.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            szyfr.Write(dane, 0, dane.Length);
            szyfr.Close();
            byte[] szyfrogram = wynik.ToArray();
            return szyfrogram;
        }

        public static string EncryptText(string tekst, string haslo)
        {
            //Zamiana stringa jawnego na bajty
            byte[] dane = System.Text.Encoding.Unicode.GetBytes(tekst);

            //Wyznaczanie klucza i wektora inicjującego na podstawie hasła
            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(haslo, Salt);

            //Szyfrowanie streama na podstawie klucza i wektora inicjującego
            byte[] szyfrogram = EncryptBytes(dane, pdb.GetBytes(32), pdb.GetBytes(16));

            //Konwersja szyfrogramu do stringa w formacie Base64
            return Convert.ToBase64String(szyfrogram);
        }

        public static byte[] EncryptBytesWithPassword(byte[] dane, string haslo)
        {
            //Wyznaczanie klucza i wektora inicjującego na podstawie hasła
            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(haslo, Salt);

            //Szyfrowanie streama na podstawie klucza i wektora inicjującego
            return EncryptBytes(dane, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        public static void EncryptFile(string plikWejsciowy, string plikWyjsciowy, string haslo)
        {
            //Deklaracja strumieni
            using System.IO.FileStream wejscie = new System.IO.FileStream(plikWejsciowy, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            using System.IO.FileStream wyjscie = new System.IO.FileStream(plikWyjsciowy, System.IO.FileMode.Create, System.IO.FileAccess.Write);

            //Wyznaczanie klucza i wektora inicjującego na podstawie hasła
            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(haslo, Salt);

            //Szyfrowanie , klucz i wektor inicjalizujący
            System.Security.Cryptography.Rijndael algorytm = System.Security.Cryptography.Rijndael.Create();
            algorytm.Key = pdb.GetBytes(32);
            algorytm.IV = pdb.GetBytes(16);
            System.Security.Cryptography.CryptoStream szyfr = new System.Security.Cryptography.CryptoStream(wyjscie, algorytm.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            int rozmiarBufora = 4096;
            byte[] bufor = new byte[rozmiarBufora];
            int odczytane;
            do
            {
                odczytane = wejscie.Read(bufor, 0, rozmiarBufora);
                szyfr.Write(bufor, 0, odczytane);
            } while (odczytane != 0);

            szyfr.Close();
            wejscie.Close();
        }

        /// <summary>
        /// Deszyfrowanie tablicy bajtów znaną kombinacją klucza i wektora inicjującego
        /// </summary>
        /// <param name="dane">Tablica bajtów do deszyfrowania</param>
        /// <param name="klucz">Klucz</param>
        /// <param name="wektor">Wektor inicjalizujący</param>
        /// <returns>Tablica ze zdeszyfrowanymi danymi</returns>
        public static byte[] DecryptBytes(byte[] dane, byte[] klucz, byte[] wektor)
        {
            //Utworzenie kontenera na dane jawne
            MemoryStream wynik = new MemoryStream();
            System.Security.Cryptography.Rijndael algorytm = System.Security.Cryptography.Rijndael.Create();

            //Deszyfrowanie
            algorytm.Key = klucz;
            algorytm.IV = wektor;
            System.Security.Cryptography.CryptoStream szyfr = new System.Security.Cryptography.CryptoStream(wynik, algorytm.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            szyfr.Write(dane, 0, dane.Length);
            szyfr.Close();
            //Zwrócenie odszyfrowanego streama
            byte[] jawne = wynik.ToArray();
            return jawne;
        }

        public static string DecryptText(string szyfrogram, string haslo)
        {
            //Konwersja stringa szyfrogramu z powrotem do tablicy bajtów
            byte[] dane = Convert.FromBase64String(szyfrogram);

            //Wyznaczanie klucza i wektora inicjującego na podstawie hasła
            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(haslo, Salt);

            //Deszyfrowanie streama na podstawie klucza i wektora inicjującego
            byte[] jawne = DecryptBytes(dane, pdb.GetBytes(32), pdb.GetBytes(16));

            //Odzyskany string jawny
            return System.Text.Encoding.Unicode.GetString(jawne);
        }

        public static byte[] DecryptBytesWithPassword(byte[] dane, string haslo)
        {
            //Wyznaczanie klucza i wektora inicjującego na podstawie hasła
            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(haslo, Salt);

            //Deszyfrowanie streama na podstawie klucza i wektora inicjującego
            return DecryptBytes(dane, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        public static void DecryptFile(string plikWejsciowy, string plikWyjsciowy, string haslo)
        {
            //Deklaracja strumieni
            using System.IO.FileStream wejscie = new System.IO.FileStream(plikWejsciowy, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            using System.IO.FileStream wyjscie = new System.IO.FileStream(plikWyjsciowy, System.IO.FileMode.Create, System.IO.FileAccess.Write);

            //Wyznaczanie klucza i wektora inicjującego na podstawie hasła
            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(haslo, Salt);

            //Deszyfrowanie, klucz i wektor inicjalizujący
            System.Security.Cryptography.Rijndael algorytm = System.Security.Cryptography.Rijndael.Create();
            algorytm.Key = pdb.GetBytes(32);
            algorytm.IV = pdb.GetBytes(16);
            System.Security.Cryptography.CryptoStream szyfr = new System.Security.Cryptography.CryptoStream(wyjscie, algorytm.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            int rozmiarBufora = 4096;
            byte[] bufor = new byte[rozmiarBufora];
            int odczytane;
            do
            {
                odczytane = wejscie.Read(bufor, 0, rozmiarBufora);
                szyfr.Write(bufor, 0, odczytane);
            } while (odczytane != 0);

            szyfr.Close();
            wejscie.Close();
        }

        public static MemoryStream DecryptFileToStream(string plikWejsciowy, string haslo)
        {
            using System.IO.FileStream wejscie = new System.IO.FileStream(plikWejsciowy, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            MemoryStream wynik = new MemoryStream();
            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(haslo, Salt);
            System.Security.Cryptography.Rijndael algorytm = System.Security.Cryptography.Rijndael.Create();
            algorytm.Key = pdb.GetBytes(32);
            algorytm.IV = pdb.GetBytes(16);
            System.Security.Cryptography.CryptoStream szyfr = new System.Security.Cryptography.CryptoStream(wynik, algorytm.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write, true);
            int rozmiarBufora = 4096;
            byte[] bufor = new byte[rozmiarBufora];
            int odczytane;
            do
            {
                odczytane = wejscie.Read(bufor, 0, rozmiarBufora);
                szyfr.Write(bufor, 0, odczytane);
            } while (odczytane != 0);

            szyfr.Close();
            wejscie.Close();
            wynik.Position = 0;
            return wynik;
        }
    }
}
