/*
 * Limits how many times a counted operation may run by keeping a tally in a 4096-byte local file,
 * bc-cache.bin, beside a stored name that must equal MCNumber. GetNCCounter loads and caches the
 * tally. BumpNCCounter adds one and saves it through SetNCCounter. CheckValidity exits once the
 * tally passes MAXNC. Each load or write failure stores a value far above MAXNC.
 */
using System;
using System.IO;
using System.Windows;

namespace Flux
{
  public class OEMDemoOption
  {
    /// <summary>
    /// BumpNCCounter does nothing unless this is true.
    /// </summary>
    public static bool CountingNC = false;
    private const int MAXNC = 50;
    private static int mCounter = -1;
    public static string MCNumber = "DUMMY";
    private static string mFile;
    private static byte[] mData;

    public static void BumpNCCounter()
    {
      if (!CountingNC) return;
      // Example: a tally of 49 becomes 50, passes the check and reports 0 left. The next bump
      // reaches 51 and exits.
      SetNCCounter(GetNCCounter() + 1);
      CheckValidity();
      FX.Notes.Set("NCCount", GetNCCounter());
      FX.Out(EOut.Error, 889, MAXNC - GetNCCounter());
    }

    public static void CheckValidity()
    {
      if (GetNCCounter() > MAXNC)
      {
        MessageBox.Show(812.XL(), "TecZoneBend");
        Environment.Exit(-1);
      }
    }

    private static bool CheckName(string name)
    {
      // Character i is recovered by XORing the byte at offset 3100+i with the low byte of that
      // offset.
      if (name.Length < 4 || name.Length > 31) return false;

      for (int i = 0; i < name.Length; i++)
      {
        int loc = 3100 + i;
        char ch = (char)(byte)(mData[loc] ^ loc);
        if (name[i] != ch)
          return false;
      }
      return true;
    }

    private static void EncryptName(string name)
    {
      // Bytes past the name's length keep their old values.
      for (int i = 0; i < name.Length; i++)
      {
        int loc = 3100 + i;
        mData[loc] = (byte)(name[i] ^ loc);
      }
    }

    private static int GetNCCounter()
    {
      // -1 means not yet loaded; after that the cached value is returned without reading the file.
      if (mCounter == -1)
      {
        mFile = BA.GetLocalFile("bc-cache.bin");
        if (!mFile.IsFile()) return mCounter = 99999;

        mData = File.ReadAllBytes(mFile);
        if (mData.Length != 4096) return mCounter = 99998;

        mCounter = (int)(mData[1975] ^ 58) + (int)(mData[2102] ^ 0x47) * 256;
        // A tally of 15999 with the name INITIAL, as MakeInit writes, is replaced by the current
        // MCNumber and a tally of 0.
        if (mCounter == 15999 && CheckName("INITIAL"))
        {
          EncryptName(MCNumber);  // make sure we don't run out before we receive a real one
          SetNCCounter(0);
          return 0;  
        }

        if (!CheckName(MCNumber)) return mCounter = 99997;

        return mCounter;
      }
      return mCounter;
    }

    private static void MakeInit()
    {
      if (BA.DeveloperMC)
      {
        mData = new byte[4096];
        Random rand = new Random();
        for (int i = 0; i < 4096; i++)
          mData[i] = (byte)rand.Next(256);
        EncryptName("INITIAL");
        SetNCCounter(15999);
      }
    }

    private static void SetNCCounter(int n)
    {
      // Example: 300 gives 44 and 1, stored as 44^58 and 1^71; GetNCCounter undoes both XORs to
      // get 44 + 1*256 = 300. Only values below 65536 round-trip.
      int ls = n & 0xFF;
      int ms = n >> 8;

      mData[1975] = (byte)(ls ^ 58);
      mData[2102] = (byte)(ms ^ 71);

      // Changes up to 32 random bytes on each write, skipping the two tally bytes and the name
      // region.
      Random rand = new Random();
      for (int i = 0; i < 32; i++)
      {
        int loc = rand.Next(4096);
        if (loc == 1975 || loc == 2102 || (loc >= 3100 && loc <= 3132))
          continue;
        mData[loc] = (byte)rand.Next(256);
      }

      try
      {
        mFile = BA.GetLocalFile("bc-cache.bin");
        File.WriteAllBytes(mFile, mData);
        mCounter = n;
      }
      catch
      {
        mCounter = 99996;
      }
    }
  }
}
