using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;

namespace WG.donators
{
  /// <summary>All donators (the WG_Donators file)</summary>
  public class Donators : List<Donator>
  {
  }

  /// <summary>Donations and credits of one user</summary>
  public class Donator
  {
    public string UserName = "";
    public Dictionary<DateTime, float> Donations = new Dictionary<DateTime, float>();
    /// <summary>per item : needed/year, total value, balance</summary>
    public Dictionary<string, float[]> Credits = new Dictionary<string, float[]> { { "donator_license", new float[3] } };
    public List<Donator.Credit_Consumed> Credits_Consumed = new List<Donator.Credit_Consumed>();
    public Utils.License_Additions Custom_License;
    public Dictionary<string, Utils.License_Additions> License_Additions;
    public DateTime Expiry_Date;

    public bool Expired => this.Expiry_Date < DateTime.Now;

    public float Past_Credits_Consumed => this.Credits_Consumed.Where(c => c.Past).Sum(c => c.Value);

    public class Credit_Consumed
    {
      public bool Past;
      public string Item;
      public DateTime Start;
      public DateTime Expiry;
      public float Value;
    }

    /// <summary>Find a donator by user name; index -1 and an empty donator if not found</summary>
    public static void FindDonator(Donators donators, string userName, out Donator donator, out int index)
    {
      index = donators.FindIndex(d => d.UserName.ToLower() == userName.ToLower());
      donator = index == -1 ? new Donator() : donators[index];
    }
  }

  /// <summary>Load and save donator data</summary>
  public static class Utils
  {
    public class License_Additions
    {
      public DateTime Start;
      public DateTime Expiry;

      public bool Expired => this.Expiry < DateTime.Now;
    }

    public static void Load_Donator(string path, Type type, out Donator donator, out DateTime date)
    {
      using (FileStream stream = File.OpenRead(path))
        donator = (Donator) new DataContractSerializer(type).ReadObject(stream);
      date = File.GetLastWriteTime(path);
    }

    public static void Load_Donators(ShareFileClient client, Type type, out Donators donators, out DateTime date)
    {
      ShareFileDownloadInfo download = client.Download().Value;
      using (download.Content)
        donators = (Donators) new DataContractSerializer(type).ReadObject(download.Content);
      date = download.Details.LastModified.LocalDateTime;
    }

    public static void Save_donator(Donator donator, string path, Type type)
    {
      using (FileStream stream = File.Create(path))
        new DataContractSerializer(type).WriteObject(stream, donator);
    }
  }
}
