/*
 * Decides which benefit set (the feature and speed limits) the program runs with, by combining a
 * locally cached, encrypted license record with user, control and benefit files kept in Azure file
 * storage. The constructor does all of the work: it builds a hardware id, reads the cached record
 * under local application data, decides whether a refresh is due, and on a refresh downloads and
 * rewrites the per-user XML. During a refresh the LicenseXmlHelper checks set validation flags in
 * that XML, and SetBenefitSet then turns those flags into a set name. LicenseData.SaveLicense
 * writes the record back through static paths that the constructor fills in, so those paths must
 * be set before any save. Everything is logged to a separate license log file, and the previous
 * log target is restored at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Xml;

namespace Xmltv
{
  internal class LicenseManager
  {
    /// <summary>
    /// Starts as the parameterless CustomLicense: not valid, treated as expired, hardware matching
    /// on and no custom set. Later checks on Valid, Expired, Custom and Hwid_Match_Enable therefore
    /// work even when no custom license file exists locally or remotely.
    /// </summary>
    private readonly LicenseManager.CustomLicense customLicense = new LicenseManager.CustomLicense();
    /// <summary>
    /// Holds the benefit sets. They are loaded from the cached record when no refresh is needed and
    /// from the downloaded benefits.xml on a refresh, and the final BenefitSet is looked up in this
    /// document by name.
    /// </summary>
    private readonly XmlDocument benefitSetsDoc = new XmlDocument();
    private readonly string licenseFolder;
    private const string LocalLicenseFile = "wglocal.lic";
    /// <summary>
    /// Static because the static LicenseData.SaveLicense writes to it. The constructor assigns it
    /// before any SaveLicense call.
    /// </summary>
    private static string localLicensePath;
    /// <summary>
    /// Decrypted text of the cached record, a comma-separated line with the field layout that
    /// SaveLicense writes. Some save calls overwrite it through their out parameter.
    /// </summary>
    private readonly string localData = "";
    private const string CustomLicenseFile = "wgcustom.lic";
    private static string customLicensePath;
    private readonly string userFileName = "";
    private const string DonatorDataFile = "wgdata.lic";
    private static string donatorDataPath;
    /// <summary>
    /// Stays null unless donator data is loaded from the cached file or from Azure.
    /// LogDonatorOverview runs only when it is non-null.
    /// </summary>
    private readonly WG.donators.Donator donator;
    private readonly XmlDocument userDoc = new XmlDocument();
    /// <summary>
    /// Time at which the donator data was cached. A value more than one day old causes a reload
    /// from Azure when donator data is requested.
    /// </summary>
    private readonly DateTime donatorDate;
    /// <summary>
    /// Defaults to one day. Once the cached record parses, the "license" value from the benefits
    /// XML replaces it, read as hours.
    /// </summary>
    private readonly TimeSpan licenseInterval = TimeSpan.FromDays(1.0);
    /// <summary>
    /// Defaults to one hour. It is replaced in the same way from the "hardware" value, and it
    /// spaces out retries while a hardware id change is pending.
    /// </summary>
    private readonly TimeSpan hardwareInterval = TimeSpan.FromHours(1.0);
    /// <summary>
    /// Defaults to true. Only a control file starting with "off" sets it to false; the whole
    /// license evaluation is skipped then and the fixed "classic" set is used instead.
    /// </summary>
    private readonly bool licenseCheckEnabled = true;
    /// <summary>
    /// Shared client for the donators file. It is null when the file does not exist or when the
    /// constructor was not asked for donator data or a forced update, and LoadDonator then returns
    /// an empty Donator.
    /// </summary>
    private static global::Azure.Storage.Files.Shares.ShareFileClient donatorsClient;
    private const string DonatorsFile = "WG_Donators";
    private const string BenefitsFile = "benefits.xml";
    private const string LogFileName = "WGLicense.log.txt";
    /// <summary>
    /// Assigned when donator data or a forced update is requested, and again whenever a refresh
    /// runs. In any other case it stays null, so Azure is only usable after one of those paths.
    /// </summary>
    private readonly WG.azure.WG_Azure azure;
    /// <summary>
    /// False when neither ping host answers. In that case no license work is done at all.
    /// </summary>
    private readonly bool internet;
    /// <summary>
    /// Mirrors the pending hardware-update state: true while a new hardware id waits for
    /// hardwareInterval to elapse.
    /// </summary>
    private readonly bool hwUpdate;
    /// <summary>
    /// Set only when a connection was found, so Benefits is null after an offline run.
    /// </summary>
    private readonly LicenseManager.BenefitSet benefits;

    /// <summary>Get the AZURE instance</summary>
    public WG.azure.WG_Azure Azure => this.azure;

    /// <summary>Get InterNet connected</summary>
    public bool InterNet => this.internet;

    /// <summary>Get Hardware Update</summary>
    public bool Hw_Update => this.hwUpdate;

    /// <summary>Get the User Benefits of the current user license</summary>
    public LicenseManager.BenefitSet Benefits => this.benefits;

    /// <summary>
    /// Runs the whole license check. Entry 0 of licenseRequest holds username, email and password
    /// in that order, and a null request means no license request is configured. forceUpdate
    /// discards cached files, hardwareUpdate allows a pending hardware change to be applied now,
    /// and loadDonatorData asks for donator credit details.
    /// </summary>
    public LicenseManager(Dictionary<int, string[]> licenseRequest, bool forceUpdate, bool hardwareUpdate, bool loadDonatorData)
    {
      // Both flags are bool, so the non-short-circuit | gives the same result as ||. The donators
      // client is needed later by LoadDonator, and a forced update sets loadDonatorData further
      // down.
      if (loadDonatorData | forceUpdate)
      {
        WG.azure.WG_Azure rootAzure = new WG.azure.WG_Azure();
        bool exists;
        WG.azure.WG_Azure.FileClient(rootAzure.RootDir, "WG_Donators", out LicenseManager.donatorsClient, out exists);
        if (!exists)
          LicenseManager.donatorsClient = null;
        this.azure = rootAzure;
      }
      // The existing license log is deleted so each run's log starts empty. All following LogLine
      // calls go to it until the previous file is set back at the end of the constructor.
      string logFile = Grabber.configFolder + "WGLicense.log.txt";
      string previousLogFile = WG.common.logger.Log.GetLogFile();
      if (System.IO.File.Exists(logFile))
        System.IO.File.Delete(logFile);
      WG.common.logger.Log.SetLogFile(logFile);
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "LorveTro++ license request and update log");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, DateTime.Now.ToString("yyyy/MM/dd HH:mm"));
      // The license files live in a fixed folder under local application data. The folder is
      // marked hidden only when this code creates it.
      this.licenseFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorveTro+Plus", "License");
      if (!System.IO.Directory.Exists(this.licenseFolder))
        System.IO.Directory.CreateDirectory(this.licenseFolder).Attributes = System.IO.FileAttributes.Directory | System.IO.FileAttributes.Hidden;
      // These static paths must be set before the first LicenseData.SaveLicense call, which writes
      // to localLicensePath.
      LicenseManager.localLicensePath = System.IO.Path.Combine(this.licenseFolder, "wglocal.lic");
      LicenseManager.customLicensePath = System.IO.Path.Combine(this.licenseFolder, "wgcustom.lic");
      LicenseManager.donatorDataPath = System.IO.Path.Combine(this.licenseFolder, "wgdata.lic");
      // The network check comes first: without a connection the constructor only records internet
      // = false, leaving Benefits null.
      if (LicenseManager.IsInternetAvailable())
      {
        this.internet = true;
        LicenseManager.LicenseData licenseData = new LicenseManager.LicenseData();
        string hardwareId;
        string dataString;
        // Only the plain id is kept. The encrypted string lands in dataString, which is
        // overwritten before it is used.
        LicenseManager.HardwareIdentity.BuildHardwareId(out hardwareId, out dataString);
        licenseData.Hw_Id = hardwareId;
        licenseData.Hw_Update = false;
        // "default" is the fallback set name until the cached record or the Azure user data
        // supplies another.
        licenseData.Benefit_Set = "default";
        bool hasRequest = false;
        if (licenseRequest != null)
        {
          licenseData.UserName = licenseRequest[0][0];
          licenseData.EMail = licenseRequest[0][1];
          licenseData.PassWord = licenseRequest[0][2];
          hasRequest = true;
          WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Username         : " + licenseData.UserName);
          WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Registed   EMail : " + licenseData.EMail);
          // MaskSecret keeps the password itself out of the log file.
          WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "License Password : " + LicenseManager.MaskSecret(licenseData.PassWord));
        }
        else
        {
          // Without a request the record is saved under the name "unknown" with a null password.
          // That is why later code tests hasRequest, not the fields.
          licenseData.UserName = "unknown";
          licenseData.EMail = "unknown";
          licenseData.PassWord = null;
        }
        bool needsUpdate = false;
        // A missing local record always forces a refresh. Last_Date is set to now so that the
        // next-update time logged later starts from this run.
        if (!System.IO.File.Exists(LicenseManager.localLicensePath))
        {
          needsUpdate = true;
          licenseData.Last_Date = DateTime.Now;
        }
        else
        {
          // The custom license is read in its encrypted local form. The true argument makes
          // CustomLicense decrypt it, and the credentials from the request are used to validate
          // it.
          if (System.IO.File.Exists(LicenseManager.customLicensePath))
          {
            string xml = System.IO.File.ReadAllText(LicenseManager.customLicensePath);
            this.customLicense = new LicenseManager.CustomLicense(xml, true, licenseData);
            if (this.customLicense.Message != null)
            {
              WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, this.customLicense.Message, WG.common.logger.Log.OutputType.Both);
              // The message is cleared after logging so the same warning is not logged a second
              // time when it is checked again after a refresh.
              this.customLicense.Message = null;
            }
            // A locally stored custom license that does not match the request credentials, or has
            // expired, is deleted so it is not read again.
            if (!this.customLicense.Valid)
              System.IO.File.Delete(LicenseManager.customLicensePath);
          }
          string localFileData = System.IO.File.ReadAllText(LicenseManager.localLicensePath);
          // Any failure inside this block is caught below and leads to the local record being
          // deleted and a refresh. Examples are a decrypt failure, too few fields, an unparsable
          // bool, number or date, or a missing interval node.
          try
          {
            this.localData = WG.Common.Utils.Encrypt.DecryptString(localFileData, "");
            bool upToDate;
            // Converts an older record layout that has no password field. When a conversion
            // happened, the file is rewritten from licenseData and a refresh is forced.
            LicenseManager.MigrateLicenseData(this.localData.Split(','), licenseData.PassWord, out this.localData, out upToDate);
            if (!upToDate)
            {
              System.IO.File.Delete(LicenseManager.localLicensePath);
              LicenseManager.LicenseData.SaveLicense(licenseData, out dataString);
              needsUpdate = true;
            }
            // Field layout of the record as SaveLicense writes it: 0 user, 1 email, 2 password, 3
            // Last_Date ticks, 4 hardware id, 5 license valid, 6 benefit set, 7 hardware update
            // pending, 8 "###" followed by the benefit XML.
            string[] fields = this.localData.Split(',');
            // The stored hardware id must share the user/host prefix and at least one adapter
            // address with the current one. Otherwise a refresh is forced, even without a license
            // request.
            bool matches = LicenseManager.HardwareIdentity.CompareHardwareIds(licenseData.Hw_Id, fields[4], 1);
            // With a request, the cached record also has to match the configured username and
            // email (case-insensitive) and the password (exact). A change in the config file
            // therefore triggers a refresh.
            if (hasRequest)
            {
              if (matches)
                matches = licenseData.UserName.ToLower() == fields[0].ToLower();
              if (matches)
                matches = licenseData.EMail.ToLower() == fields[1].ToLower();
              if (matches)
                matches = licenseData.PassWord == fields[2];
              // A cached "abuser" set always forces a refresh, so a corrected config can lift it
              // on the next contact with Azure.
              if (fields[6] == "abuser")
              {
                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, "Suspected error in License_id detected , check the values in LorveTro++.config.xml");
                needsUpdate = true;
              }
              // The cached valid flag is only trusted when every comparison above succeeded.
              if (matches && fields[5] == "True")
                licenseData.Lic_Valid = true;
            }
            if (!matches)
              needsUpdate = true;
            licenseData.Benefit_Set = fields[6];
            // The pending hardware-update flag is taken from the cache and also exposed through
            // Hw_Update.
            licenseData.Hw_Update = bool.Parse(fields[7]);
            this.hwUpdate = licenseData.Hw_Update;
            dataString = fields[8];
            // Removes the three-character "###" marker that SaveLicense puts in front of the XML.
            string benefitXml = dataString.Substring(3, dataString.Length - 3);
            this.benefitSetsDoc.LoadXml(benefitXml);
            licenseData.Azure_Benefit_Sets = this.benefitSetsDoc;
            XmlNode intervalNode = this.benefitSetsDoc.SelectSingleNode("/wg_benefits/misc/update_intervals/license");
            // Intervals are stored in hours. For example, a license value of "24" makes the cache
            // good for one day after Last_Date.
            this.licenseInterval = TimeSpan.FromHours(double.Parse(intervalNode.InnerText));
            intervalNode = this.benefitSetsDoc.SelectSingleNode("/wg_benefits/misc/update_intervals/hardware");
            this.hardwareInterval = TimeSpan.FromHours(double.Parse(intervalNode.InnerText));
            licenseData.Last_Date = new DateTime(long.Parse(fields[3]));
            // With a request and no refresh pending, zero ticks force a refresh. Otherwise the due
            // time is Last_Date plus hardwareInterval while a hardware change is pending, or plus
            // licenseInterval when none is. Example: last update 10:00 with a 24-hour interval
            // means a refresh at the first run from 10:00 the next day.
            if (hasRequest && !needsUpdate)
            {
              if (licenseData.Last_Date.Ticks != 0L)
              {
                if (!licenseData.Hw_Update)
                {
                  if (licenseData.Last_Date + this.licenseInterval <= DateTime.Now)
                    needsUpdate = true;
                }
                else if (licenseData.Last_Date + this.hardwareInterval <= DateTime.Now)
                  needsUpdate = true;
              }
              else
                needsUpdate = true;
            }
            else if (licenseData.Last_Date + this.licenseInterval <= DateTime.Now)
            {
              // Without a request, or when a refresh is already due, only the license interval is
              // checked. When it has elapsed, Last_Date moves to now.
              needsUpdate = true;
              licenseData.Last_Date = DateTime.Now;
            }
            // The caller's flags can still force a refresh. hardwareUpdate applies a pending
            // hardware change at once. forceUpdate refreshes in every case except a pending
            // hardware change with hardwareUpdate false.
            if (!needsUpdate)
            {
              if (hardwareUpdate && licenseData.Hw_Update)
                needsUpdate = true;
              if (forceUpdate && !licenseData.Hw_Update)
                needsUpdate = true;
              if (forceUpdate & hardwareUpdate)
                needsUpdate = true;
              // A forced update deletes both cached files and turns on donator loading, whether or
              // not a refresh was set above.
              if (forceUpdate)
              {
                System.IO.File.Delete(LicenseManager.localLicensePath);
                System.IO.File.Delete(LicenseManager.customLicensePath);
                loadDonatorData = true;
              }
            }
          }
          catch
          {
            // An unreadable record is discarded and rebuilt from Azure.
            System.IO.File.Delete(LicenseManager.localLicensePath);
            needsUpdate = true;
          }
        }
        if (needsUpdate)
        {
          // A fresh Azure instance is created for the refresh and replaces any one created at the
          // start.
          this.azure = new WG.azure.WG_Azure();
          string downloaded;
          // The per-user custom license file is named after the lowercased username.
          WG.azure.WG_Azure.DownloadFile(this.Azure.UsersDir, licenseData.UserName.ToLower() + ".custom.xml", out downloaded);
          // A stored copy that is not yet scrambled is scrambled and uploaded back, so after this
          // run the remote copy is always kept in scrambled form. The code keeps working with the
          // plain text in downloaded.
          if (WG.Common.Utils.Scramble.Scrambled(downloaded))
          {
            WG.Common.Utils.Scramble.Descramble(licenseData.UserName.ToLower(), downloaded, out downloaded);
          }
          else
          {
            string xml;
            WG.Common.Utils.Scramble.Enscramble(licenseData.UserName.ToLower(), downloaded, out xml);
            WG.azure.WG_Azure.UploadFile(this.Azure.UsersDir, licenseData.UserName.ToLower() + ".custom.xml", xml, overwrite: true);
          }
          // An empty download means no custom license exists, and the default CustomLicense from
          // above stays in place.
          if (downloaded != "")
          {
            this.customLicense = new LicenseManager.CustomLicense(downloaded, false, licenseData);
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "New copy of 'custom license' data downloaded");
          }
          // Only a matching, unexpired custom license is cached locally, encrypted. Its message at
          // this point can only be the expiry warning for the coming 14 days.
          if (this.customLicense.Valid && !this.customLicense.Expired)
          {
            string encrypted = WG.Common.Utils.Encrypt.EncryptString(downloaded, "");
            System.IO.File.WriteAllText(LicenseManager.customLicensePath, encrypted);
            if (this.customLicense.Message != null)
              WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, this.customLicense.Message, WG.common.logger.Log.OutputType.Both);
          }
          else if (this.customLicense.Message != null)
          {
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Critical, this.customLicense.Message, WG.common.logger.Log.OutputType.Both);
            if (System.IO.File.Exists(LicenseManager.customLicensePath))
              System.IO.File.Delete(LicenseManager.customLicensePath);
            // The remote custom file is deleted only after it has been expired for 30 days.
            // Example: expiry on day 1 and a run on day 35 gives 34 days, so the file is deleted.
            if (this.customLicense.Expired && DateTime.Now - this.customLicense.Expiry >= TimeSpan.FromDays(30.0))
            {
              WG.azure.WG_Azure.DeleteFile(this.Azure.UsersDir, licenseData.UserName.ToLower() + ".custom.xml");
              WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Custom License data file deleted !", WG.common.logger.Log.OutputType.Both);
            }
          }
          // The control file is only read when no custom license was parsed with matching
          // credentials. Custom is null exactly in that case.
          if (this.customLicense.Custom == null)
          {
            WG.azure.WG_Azure.DownloadFile(this.Azure.ControlDir, "license_on_off.txt", out downloaded);
            // "off" at the start of the control file turns the license check off for this run.
            if (downloaded.StartsWith("off"))
              this.licenseCheckEnabled = false;
            else if (downloaded.StartsWith("on"))
            {
              // With "on", the second line is processed by ElementProcessor with a pattern for
              // bracketed text. The result is walked character by character and compared with the
              // first letter of the username; a '#' entry leads to the regular-expression test on
              // that first character.
              foreach (char ch in ElementProcessor.ApplyOperation(downloaded.Split('\n')[1].Replace("\r", ""), "\\[.+?\\]", "", ElementProcessor.CaptureGroup.Ignore, ElementProcessor.CaseMode.OnNoMatch, false, "|").ToCharArray())
              {
                if (ch.ToString() != "#")
                {
                  if (!licenseData.UserName.ToLower().StartsWith(ch.ToString()))
                    continue;
                  this.licenseCheckEnabled = true;
                  break;
                }
                if (Regex.Match(licenseData.UserName.ToLower().Substring(0, 1), "\\W|\\d").Groups.Count > 0)
                {
                  this.licenseCheckEnabled = true;
                  break;
                }
              }
            }
          }
          // The benefit sets are always refreshed from Azure on a refresh. They are stored into
          // licenseData because SaveLicense serialises Azure_Benefit_Sets into the record.
          WG.azure.WG_Azure.DownloadFile(this.Azure.RootDir, "benefits.xml", out downloaded);
          this.benefitSetsDoc.LoadXml(downloaded);
          licenseData.Azure_Benefit_Sets = this.benefitSetsDoc;
          // The program version check only happens when Azure is contacted anyway.
          this.CheckForProgramUpdate();
        }
        if (this.licenseCheckEnabled)
        {
          if (hasRequest)
          {
            // Default next due time for the log message. It is moved on below when a license
            // update completes.
            DateTime nextUpdate = licenseData.Last_Date + this.licenseInterval;
            if (licenseData.Hw_Update)
              nextUpdate = licenseData.Last_Date + this.hardwareInterval;
            if (needsUpdate)
            {
              WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
              WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "License request/update");
              WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Username '" + licenseData.UserName + "'");
              bool fromBackup = false;
              // The main user file is the lowercased username plus ".xml", and its backup adds
              // ".bac".
              this.userFileName = licenseData.UserName.ToLower() + ".xml";
              string userXml;
              // The same scramble-on-first-read rule as for the custom license file applies to the
              // user file.
              WG.azure.WG_Azure.DownloadFile(this.Azure.UsersDir, this.userFileName, out userXml);
              if (WG.Common.Utils.Scramble.Scrambled(userXml))
              {
                WG.Common.Utils.Scramble.Descramble(licenseData.UserName.ToLower(), userXml, out userXml);
              }
              else
              {
                string xml;
                WG.Common.Utils.Scramble.Enscramble(licenseData.UserName.ToLower(), userXml, out xml);
                WG.azure.WG_Azure.UploadFile(this.Azure.UsersDir, this.userFileName, xml, overwrite: true);
              }
              // A non-empty user file means a registered user. An empty one leads to the
              // unregistered-user branch below.
              if (userXml != "")
              {
                try
                {
                  this.userDoc.LoadXml(userXml);
                }
                catch (Exception)
                {
                  // A user file that does not parse is replaced by its ".bac" backup. fromBackup
                  // then prevents the backup from being rewritten with its own content later.
                  fromBackup = true;
                  WG.azure.WG_Azure.DownloadFile(this.Azure.UsersDir, this.userFileName + ".bac", out userXml);
                  if (WG.Common.Utils.Scramble.Scrambled(userXml))
                    WG.Common.Utils.Scramble.Descramble(licenseData.UserName.ToLower(), userXml, out userXml);
                  // Without a usable backup, only an error is logged and the user document stays
                  // empty.
                  if (userXml == "")
                  {
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "", WG.common.logger.Log.OutputType.Both);
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, "Azure userfile " + this.userFileName + " is corrupt!!", WG.common.logger.Log.OutputType.Both);
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, "Contact our support by mail or forum!!", WG.common.logger.Log.OutputType.Both);
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "", WG.common.logger.Log.OutputType.Both);
                  }
                  else
                  {
                    if (WG.Common.Utils.Scramble.Scrambled(userXml))
                      WG.Common.Utils.Scramble.Descramble(licenseData.UserName.ToLower(), userXml, out userXml);
                    this.userDoc.LoadXml(userXml);
                  }
                }
                bool credentialsValid = false;
                bool checkResult;
                // The email check writes validation flag 2. A mismatch sets the set to "abuser"
                // and the license to invalid.
                LicenseManager.LicenseXmlHelper.CheckEmail(this.userDoc, licenseData.EMail, out checkResult);
                if (!checkResult)
                {
                  licenseData.Lic_Valid = false;
                  licenseData.Benefit_Set = "abuser";
                  WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, "Email mismatch !");
                  WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, licenseData.EMail + " doesn't match the registered EMail for user '" + licenseData.UserName + "'");
                  WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "The program will not run !!");
                }
                else
                {
                  bool passwordMissing = false;
                  // An empty password skips the password check. The set falls back to "default"
                  // and the license is marked invalid, without the "abuser" penalty.
                  if (licenseData.PassWord != "")
                    LicenseManager.LicenseXmlHelper.CheckPassword(this.userDoc, licenseData.PassWord, out checkResult);
                  else
                  {
                    licenseData.Lic_Valid = false;
                    licenseData.Benefit_Set = "default";
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "Missing <password> attribute or no \"password\" value in LorveTro++.config.xml");
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "if you forgot or don't know your license password, look here : http://www.epg-license.example/content/license-password-now-your-user-profile-page");
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
                    passwordMissing = true;
                    credentialsValid = false;
                  }
                  if (!passwordMissing)
                  {
                    // The password check overwrites flag 2. Only when email and password both
                    // match is the rest of the user data updated.
                    if (!checkResult)
                    {
                      licenseData.Lic_Valid = false;
                      licenseData.Benefit_Set = "abuser";
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, "Password mismatch !");
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, LicenseManager.MaskSecret(licenseData.PassWord) + " doesn't match the registered license password for user '" + licenseData.UserName + "'");
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "look here to find the correct one : http://www.epg-license.example/content/license-password-now-your-user-profile-page");
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "The program will not run !!");
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
                    }
                    else
                      credentialsValid = true;
                  }
                }
                if (credentialsValid)
                {
                  // Hardware matching is on unless a parsed custom license disables it through
                  // hwid_matching.
                  if (this.customLicense.Hwid_Match_Enable)
                  {
                    // MatchHardwareId accepts the current id if it matches a stored one or fills
                    // an empty slot. Otherwise it returns false and sets validation flag 3 to "0".
                    LicenseManager.LicenseXmlHelper.MatchHardwareId(this.userDoc, licenseData, out checkResult);
                    if (!checkResult)
                    {
                      // The message announces the time after which the next refresh applies the
                      // change. Hw_Update makes the cached record wait hardwareInterval before
                      // that refresh.
                      DateTime availableAfter = DateTime.Now + this.hardwareInterval;
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, "Hardware mismatch, the maximum of 2 computer hardware_id's is already registered");
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "The program cannot run right now on this computer, ");
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "but it's hardware_id will be ADDED and ready to use after " + availableAfter.ToString("yyyy/MM/dd HH:mm") + " ,");
                      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "and it will REPLACE one of the previously registered computers as soon as you run on the ONE YOU WANT TO KEEP !!");
                      bool secondarySet;
                      // The current id becomes the secondary id, and the old secondary id is
                      // appended to the primary list.
                      LicenseManager.LicenseXmlHelper.SetSecondaryHardwareId(this.userDoc, licenseData.Hw_Id, out secondarySet);
                      this.hwUpdate = secondarySet;
                      licenseData.Hw_Update = true;
                    }
                  }
                  else
                  {
                    // With hardware matching off, flag 3 is simply set to valid and any pending
                    // hardware change is dropped.
                    this.userDoc = LicenseManager.LicenseXmlHelper.SetValidationFlag(this.userDoc, 3, "1");
                    if (licenseData.Hw_Update)
                      licenseData.Hw_Update = false;
                  }
                  // Records the access time, and the request time when it is missing, in the user
                  // XML.
                  this.userDoc = LicenseManager.LicenseXmlHelper.SetDatesStamp(this.userDoc);
                  bool donatorValid;
                  bool donatorPresent;
                  // Writes flag 1 from the donator status end date. The flag order matters: flags
                  // 1 to 3 must be written before SetBenefitSet reads them.
                  LicenseManager.LicenseXmlHelper.CheckDonatorStatus(this.userDoc, out donatorValid, out donatorPresent);
                  if (!donatorValid)
                    licenseData.Lic_Valid = false;
                  // The benefit set and Last_Date are only updated when no hardware change is
                  // pending. While one is pending, the old Last_Date keeps the hardware retry
                  // timing.
                  if (!licenseData.Hw_Update)
                  {
                    LicenseManager.LicenseXmlHelper.SetBenefitSet(this.userDoc, licenseData);
                    licenseData.Last_Date = DateTime.Now;
                    this.hwUpdate = false;
                    nextUpdate = licenseData.Last_Date + this.licenseInterval;
                  }
                  // The changed user document is serialised to a string so it can be scrambled and
                  // uploaded.
                  System.IO.StringWriter writer = new System.IO.StringWriter();
                  XmlTextWriter xmlTextWriter = new XmlTextWriter(writer);
                  this.userDoc.WriteTo(xmlTextWriter);
                  string updatedXml = writer.ToString();
                  // Before the main file is overwritten, its previous content is uploaded as the
                  // ".bac" backup, unless that content came from the backup itself.
                  if (!fromBackup)
                  {
                    string xml;
                    WG.Common.Utils.Scramble.Enscramble(licenseData.UserName.ToLower(), userXml, out xml);
                    WG.azure.WG_Azure.UploadFile(this.Azure.UsersDir, this.userFileName + ".bac", xml, overwrite: true);
                  }
                  WG.Common.Utils.Scramble.Enscramble(licenseData.UserName.ToLower(), updatedXml, out updatedXml);
                  WG.azure.WG_Azure.UploadFile(this.Azure.UsersDir, this.userFileName, updatedXml, overwrite: true);
                  // The status line reports the custom license state when one is valid, and the
                  // plain license state otherwise.
                  if (!this.customLicense.Valid)
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "License status : '" + licenseData.Lic_Valid.ToString() + "'");
                  else
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Custom License status : '" + this.customLicense.Valid.ToString() + "'");
                  if (!forceUpdate)
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Next update, first run after : " + nextUpdate.ToString("yyyy/MM/dd HH:mm"));
                  // Donator data is fetched only on request and only for users that have a
                  // donator_status node.
                  if (loadDonatorData)
                  {
                    if (donatorPresent)
                    {
                      if (System.IO.File.Exists(LicenseManager.donatorDataPath))
                      {
                        WG.donators.Utils.Load_Donator(LicenseManager.donatorDataPath, typeof (WG.donators.Donator), out this.donator, out this.donatorDate);
                        // The cached donator file is reused unless it is more than one day old or
                        // belongs to another user.
                        if (this.donatorDate <= DateTime.UtcNow.AddDays(-1.0) || this.donator.UserName.ToLower() != licenseData.UserName.ToLower())
                        {
                          LicenseManager.LoadDonator(licenseData.UserName.ToLower(), out this.donator);
                          this.donatorDate = DateTime.Now;
                        }
                      }
                      else
                      {
                        LicenseManager.LoadDonator(licenseData.UserName.ToLower(), out this.donator);
                        this.donatorDate = DateTime.Now;
                      }
                    }
                  }
                }
                // The refreshed record is cached locally. The next run reads it back through the
                // field layout above.
                LicenseManager.LicenseData.SaveLicense(licenseData, out dataString);
              }
              else
              {
                string unregisteredRecord;
                // For an unknown username, any earlier unregistered record is reported. Its third
                // field is the date written by a previous run.
                WG.azure.WG_Azure.DownloadFile(this.Azure.Unregistered_UsersDir, this.userFileName, out unregisteredRecord);
                if (unregisteredRecord == "")
                  WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "There is no registered user '" + licenseData.UserName + "'");
                else
                {
                  string[] recordFields = unregisteredRecord.Split(',');
                  WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "A previous record dd " + recordFields[2] + " for un_registered user '" + licenseData.UserName + "' found");
                }
                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "Correct the username in the license request :");
                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "<license wg-username=\"" + licenseData.UserName + "\" registered-email=\"" + licenseData.EMail + "\" password=\"" + LicenseManager.MaskSecret(licenseData.PassWord) + "\" />");
                // The unregistered record is rewritten as "user,email,yyyy/MM/dd" with today's
                // date, and the user runs with the "un_registered_user" set.
                unregisteredRecord = licenseData.UserName + "," + licenseData.EMail + "," + DateTime.Now.ToString("yyyy/MM/dd");
                WG.azure.WG_Azure.UploadFile(this.Azure.Unregistered_UsersDir, this.userFileName, unregisteredRecord, overwrite: true);
                licenseData.Benefit_Set = "un_registered_user";
                licenseData.Last_Date = DateTime.Now;
                LicenseManager.LicenseData.SaveLicense(licenseData, out this.localData);
              }
            }
            else
            {
              WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
              // No refresh was needed. Only the due time of the next license or hardware update is
              // reported.
              if (!licenseData.Hw_Update)
              {
                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "No License update required");
                if (!forceUpdate)
                  WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Next update, first run after : " + nextUpdate.ToString("yyyy/MM/dd HH:mm"));
              }
              else
              {
                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Waiting for Hardware update .. ");
                if (!hardwareUpdate)
                  WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "This update will occur, first run after : " + nextUpdate.ToString("yyyy/MM/dd HH:mm"));
              }
              // The cached donator file is dropped when it belongs to another user and no donator
              // data was requested. It is reloaded when requested and either from another user or
              // more than a day old.
              if (System.IO.File.Exists(LicenseManager.donatorDataPath))
              {
                WG.donators.Utils.Load_Donator(LicenseManager.donatorDataPath, typeof (WG.donators.Donator), out this.donator, out this.donatorDate);
                if (this.donator.UserName.ToLower() != licenseData.UserName.ToLower())
                {
                  if (!loadDonatorData)
                  {
                    this.donator = null;
                    System.IO.File.Delete(LicenseManager.donatorDataPath);
                  }
                  else
                  {
                    LicenseManager.LoadDonator(licenseData.UserName.ToLower(), out this.donator);
                    this.donatorDate = DateTime.Now;
                  }
                }
                else if (loadDonatorData && this.donatorDate < DateTime.Now.AddDays(-1.0))
                {
                  LicenseManager.LoadDonator(licenseData.UserName.ToLower(), out this.donator);
                  this.donatorDate = DateTime.Now;
                }
              }
              else if (loadDonatorData)
              {
                LicenseManager.LoadDonator(licenseData.UserName.ToLower(), out this.donator);
                this.donatorDate = DateTime.Now;
              }
            }
          }
          else
          {
            // Without a license request the user runs with the "default" set, and the record is
            // saved so the interval checks work on the next run.
            licenseData.Benefit_Set = "default";
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "No License request in LorveTro++.config.xml");
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Consider to add a license request , like this:");
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "<license wg-username=\"your username\" registered-email=\"your email\" password=\"license password\"/>");
            LicenseManager.LicenseData.SaveLicense(licenseData, out this.localData);
          }
          if (!licenseData.Lic_Valid)
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "License has expired !");
          // The custom benefit set is used only when the license and the custom license are both
          // valid and the set is "developer" or "donator_license". Every other case looks the set
          // up by name in the benefit XML.
          if (!licenseData.Lic_Valid || !this.customLicense.Valid ? false : licenseData.Benefit_Set == "developer" || licenseData.Benefit_Set == "donator_license")
          {
            this.benefits = this.customLicense.Custom;
          }
          else
          {
            // The set name is the node name under wg_benefits. An "abuser" node produces a
            // BenefitSet with only Abuse set.
            XmlNode benefitNode = this.benefitSetsDoc.SelectSingleNode("wg_benefits/" + licenseData.Benefit_Set);
            this.benefits = new LicenseManager.BenefitSet(benefitNode, licenseData.Benefit_Set);
            if (this.customLicense.Valid)
              WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warning, "Custom license is valid but is only activated with a donator_license !!");
          }
          WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "The program will run with performance settings : '" + this.Benefits.Name + "'");
          WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "License check .. done");
          // A custom set is described from the custom license itself. Any other set is shown as
          // the table of all standard sets.
          if (this.Benefits.Name != "custom")
            LicenseManager.LogBenefitSets(licenseData.Azure_Benefit_Sets);
          else
            LicenseManager.LogCustomLicenseSettings(this.customLicense);
          if (this.donator != null)
            LicenseManager.LogDonatorOverview(this.donator, this.donatorDate);
        }
        else
        {
          // With the check disabled, the fixed "classic" set applies regardless of license data.
          // The record is still saved.
          this.benefits = new LicenseManager.BenefitSet("classic");
          WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "License check disabled by WG admin");
          WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "The program will run with performance settings : \"classic\"");
          LicenseManager.LicenseData.SaveLicense(licenseData, out dataString);
        }
      }
      else
        this.internet = false;
      // Restores the log file that was active before the constructor started.
      WG.common.logger.Log.SetLogFile(previousLogFile);
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "For License request/update data, see WGLicense.log.txt", WG.common.logger.Log.OutputType.Both);
    }

    /// <summary>
    /// Null or empty is returned unchanged, so the log shows when no password was configured. Any
    /// other value becomes eight asterisks, which also hides its length.
    /// </summary>
    private static string MaskSecret(string secret) => string.IsNullOrEmpty(secret) ? secret : "********";

    /// <summary>
    /// Logs the custom license dates and the values of its custom benefit set. Each label is padded
    /// to 18 characters by appending spaces and cutting the result: "debug" becomes "debug" plus 13
    /// spaces.
    /// </summary>
    private static void LogCustomLicenseSettings(LicenseManager.CustomLicense license)
    {
      LicenseManager.BenefitSet custom = license.Custom;
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "Actual settings of the custom license :");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "License   started   on :" + license.Start.ToString("yyyy/MM/dd"));
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "License will expire on :" + license.Expiry.ToString("yyyy/MM/dd"));
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      string value;
      string padding = "                    ";
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("channels/ini" + padding).Substring(0, 18) + custom.Channels_Ini.ToString());
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("channels total" + padding).Substring(0, 18) + custom.Channels_Total.ToString());
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("siteinis" + padding).Substring(0, 18) + custom.SiteInis.ToString());
      value = custom.Decrypt_Type.ToString();
      // Decrypt type 0 is shown as "disabled", 1 as "without userkey", and any other number as
      // "enabled".
      switch (value)
      {
        case "0":
          value = "disabled";
          break;
        case "1":
          value = "without userkey";
          break;
        default:
          value = "enabled";
          break;
      }
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("decryption keys" + padding).Substring(0, 18) + value);
      value = custom.Decrypt_Mode;
      // "legacy" is shown as "legacy (V2)". Every other mode, including an empty or null one, is
      // shown as "new (V3) & (V2)".
      if (value == "legacy")
        value += " (V2)";
      else
        value = "new (V3) & (V2)";
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("decryption mode" + padding).Substring(0, 18) + value);
      value = custom.Index_Only.ToString();
      switch (value)
      {
        case "True":
          value = "yes";
          break;
        case "False":
          value = "no";
          break;
      }
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("index only" + padding).Substring(0, 18) + value);
      value = custom.PostProcess_Mdb.ToString();
      switch (value)
      {
        case "True":
          value = "enabled";
          break;
        case "False":
          value = "disabled";
          break;
      }
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("postprocess MDB" + padding).Substring(0, 18) + value);
      value = custom.PostProcess_Rex.ToString();
      switch (value)
      {
        case "True":
          value = "enabled";
          break;
        case "False":
          value = "disabled";
          break;
      }
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("postprocess REX" + padding).Substring(0, 18) + value);
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("debug" + padding).Substring(0, 18) + custom.Debug.ToString());
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("show details *" + padding).Substring(0, 18) + custom.Details_Show);
      value = custom.Update_Mode;
      // The single-letter update modes l, s and f are spelled out. Other values such as "all" are
      // printed as they are.
      switch (value)
      {
        case "l":
          value = "light";
          break;
        case "s":
          value = "smart";
          break;
        case "f":
          value = "force";
          break;
      }
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("update mode" + padding).Substring(0, 18) + value);
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("channel delay" + padding).Substring(0, 18) + custom.Delay_Channel.ToString() + " secs");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("index delay" + padding).Substring(0, 18) + custom.Delay_Index.ToString() + " secs");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("show delay" + padding).Substring(0, 18) + custom.Delay_Show.ToString() + " secs");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "* showdetails : 'tt = times & title, 's' = subtitle, 'd' = description");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      if (license.Hwid_Match_Enable)
        value = "enabled";
      else
        value = "disabled";
      // This label is longer than 18 characters, so a width of 30 is used here.
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("Hardware_ID matching **" + padding).Substring(0, 30) + value);
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "** 'enabled' : allows to run on 2 computers max, 'disabled' : allows to run on any computer");
    }

    /// <summary>
    /// Prints a table of six standard benefit sets side by side. Each set read from the document
    /// adds one 18-character column to every row, and the header gets the set name as its column
    /// title.
    /// </summary>
    private static void LogBenefitSets(XmlDocument benefitSetsDoc)
    {
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "Actual settings of the various licenses (may change from time to time) :");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      List<string> setNames = new List<string>();
      setNames.Add("default");
      setNames.Add("donator_license");
      setNames.Add("donator");
      setNames.Add("registered_user");
      setNames.Add("un_registered_user");
      setNames.Add("developer");
      // The header starts with 18 spaces so the column titles line up above the values, past the
      // row labels.
      string header = "                  ";
      string padding = "                    ";
      // There are fourteen row labels, one per benefit value, each already padded to 18
      // characters. The loop below appends to them in the same order.
      string[] rows = new string[14]
      {
        ("channels/ini" + padding).Substring(0, 18),
        ("channels total" + padding).Substring(0, 18),
        ("siteinis" + padding).Substring(0, 18),
        ("decryption keys" + padding).Substring(0, 18),
        ("decryption mode" + padding).Substring(0, 18),
        ("index only" + padding).Substring(0, 18),
        ("postprocess MDB" + padding).Substring(0, 18),
        ("postprocess REX" + padding).Substring(0, 18),
        ("debug" + padding).Substring(0, 18),
        ("show details *" + padding).Substring(0, 18),
        ("update mode" + padding).Substring(0, 18),
        ("channel delay" + padding).Substring(0, 18),
        ("index delay" + padding).Substring(0, 18),
        ("show delay" + padding).Substring(0, 18)
      };
      foreach (string setName in setNames)
      {
        // A set missing from the document makes SelectSingleNode return null, which the BenefitSet
        // constructor cannot read.
        LicenseManager.BenefitSet benefitSet = new LicenseManager.BenefitSet(benefitSetsDoc.SelectSingleNode("wg_benefits/" + setName), setName);
        string value = benefitSet.Channels_Ini.ToString();
        rows[0] += (value + padding).Substring(0, 18);
        value = benefitSet.Channels_Total.ToString();
        rows[1] += (value + padding).Substring(0, 18);
        value = benefitSet.SiteInis.ToString();
        rows[2] += (value + padding).Substring(0, 18);
        value = benefitSet.Decrypt_Type.ToString();
        switch (value)
        {
          case "0":
            value = "disabled";
            break;
          case "1":
            value = "without userkey";
            break;
          default:
            value = "enabled";
            break;
        }
        rows[3] += (value + padding).Substring(0, 18);
        value = benefitSet.Decrypt_Mode;
        if (value == "legacy")
          value += " (V2)";
        else
          value = "new (V3) & (V2)";
        rows[4] += (value + padding).Substring(0, 18);
        value = benefitSet.Index_Only.ToString();
        switch (value)
        {
          case "True":
            value = "yes";
            break;
          case "False":
            value = "no";
            break;
        }
        rows[5] += (value + padding).Substring(0, 18);
        value = benefitSet.PostProcess_Mdb.ToString();
        switch (value)
        {
          case "True":
            value = "enabled";
            break;
          case "False":
            value = "disabled";
            break;
        }
        rows[6] += (value + padding).Substring(0, 18);
        value = benefitSet.PostProcess_Rex.ToString();
        switch (value)
        {
          case "True":
            value = "enabled";
            break;
          case "False":
            value = "disabled";
            break;
        }
        rows[7] += (value + padding).Substring(0, 18);
        value = benefitSet.Debug.ToString();
        rows[8] += (value + padding).Substring(0, 18);
        value = benefitSet.Details_Show;
        rows[9] += (value + padding).Substring(0, 18);
        value = benefitSet.Update_Mode;
        switch (value)
        {
          case "l":
            value = "light";
            break;
          case "s":
            value = "smart";
            break;
          case "f":
            value = "force";
            break;
        }
        rows[10] += (value + padding).Substring(0, 18);
        value = benefitSet.Delay_Channel.ToString();
        // The " secs" unit is added before padding, so value and unit share the 18-character
        // column.
        rows[11] += (value + " secs" + padding).Substring(0, 18);
        value = benefitSet.Delay_Index.ToString();
        rows[12] += (value + " secs" + padding).Substring(0, 18);
        value = benefitSet.Delay_Show.ToString();
        rows[13] += (value + " secs" + padding).Substring(0, 18);
        string columnTitle = "";
        // "un_registered_user" is exactly 18 characters, so the Length test below does not apply
        // to it and this shortened title keeps a space before the next column.
        if (setName == "un_registered_user")
          columnTitle = "un_registrd_user  ";
        if (setName.Length < 18)
          columnTitle = (setName + padding).Substring(0, 18);
        header += columnTitle;
      }
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, header);
      foreach (string row in rows)
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, row);
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "* showdetails : 'tt = times & title, 's' = subtitle, 'd' = description");
      // The license interval is shown in hours, as stored.
      string interval = benefitSetsDoc.SelectSingleNode("wg_benefits/misc/update_intervals/license").InnerText;
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "license update interval time : " + interval + " hours");
    }

    /// <summary>
    /// Logs a donator's donations, custom license and additional credits, past spendings and
    /// donator status. Each credit array holds needed per year at [0], total value at [1] and
    /// balance at [2], and consumed is [1] minus [2]. Example: total 20.00 and balance 12.50 show
    /// 7.50 consumed.
    /// </summary>
    private static void LogDonatorOverview(WG.donators.Donator donator, DateTime lastUpdate)
    {
      string padding = "                  ";
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, donator.UserName + " license data overview :");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Last update : " + lastUpdate.ToString("yyyy/MM/dd HH:mm"));
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "   (all amounts in €'s)");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "Donations :");
      foreach (KeyValuePair<DateTime, float> donation in donator.Donations)
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, donation.Key.ToString("yyyy/MM/dd") + " , amount " + donation.Value.ToString());
      if (donator.Custom_License != null)
      {
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "Custom license :");
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("item" + padding).Substring(0, 18) + ("started at" + padding).Substring(0, 18) + ("expires at" + padding).Substring(0, 18) + ("needed/year" + padding).Substring(0, 18) + ("total value" + padding).Substring(0, 18) + "consumed");
        float[] credit = donator.Credits["custom_license"];
        float consumed = credit[1] - credit[2];
        string item = "see above";
        if (donator.Custom_License.Expired)
          item = "expired !";
        // The item column reads "see above" while the custom license runs, because its settings
        // were already listed, and "expired !" once it has expired.
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, (item + padding).Substring(0, 18) + (donator.Custom_License.Start.ToString("yyyy/MM/dd") + padding).Substring(0, 18) + (donator.Custom_License.Expiry.ToString("yyyy/MM/dd") + padding).Substring(0, 18) + (credit[0].ToString("F2") + padding).Substring(0, 18) + (credit[1].ToString("F2") + padding).Substring(0, 18) + consumed.ToString("F2"));
      }
      if (donator.License_Additions != null)
      {
        foreach (KeyValuePair<string, float[]> credit in donator.Credits)
        {
          // Custom and donator license credits are shown in their own sections. Every other credit
          // key is a license addition, and each one gets its own heading.
          if (credit.Key != "custom_license" && credit.Key != "donator_license")
          {
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "License additions :");
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("item" + padding).Substring(0, 18) + ("started at" + padding).Substring(0, 18) + ("expires at" + padding).Substring(0, 18) + ("needed/year" + padding).Substring(0, 18) + ("total value" + padding).Substring(0, 18) + "consumed");
            float[] amounts = credit.Value;
            float consumed = amounts[1] - amounts[2];
            WG.donators.Utils.License_Additions licenseAdditions = null;
            // The addition whose key starts with the credit key supplies the dates. When several
            // match, the last one wins.
            foreach (KeyValuePair<string, WG.donators.Utils.License_Additions> licenseAddition in donator.License_Additions)
            {
              if (licenseAddition.Key.StartsWith(credit.Key))
                licenseAdditions = licenseAddition.Value;
            }
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, (credit.Key + padding).Substring(0, 18) + (licenseAdditions.Start.ToString("yyyy/MM/dd") + padding).Substring(0, 18) + (licenseAdditions.Expiry.ToString("yyyy/MM/dd") + padding).Substring(0, 18) + (amounts[0].ToString("F2") + padding).Substring(0, 18) + (amounts[1].ToString("F2") + padding).Substring(0, 18) + consumed.ToString("F2"));
          }
        }
      }
      // The past spendings section is only printed when some credit was consumed in the past, and
      // it lists only entries flagged Past.
      if (donator.Past_Credits_Consumed != 0f)
      {
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "Past spendings :");
        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, ("item" + padding).Substring(0, 18) + ("started at" + padding).Substring(0, 18) + ("expired at" + padding).Substring(0, 18) + padding + padding + "consumed");
        foreach (WG.donators.Donator.Credit_Consumed creditConsumed in donator.Credits_Consumed)
        {
          if (creditConsumed.Past)
          {
            string item = creditConsumed.Item;
            // The item name "custom" is printed as "custom license".
            if (item == "custom")
              item += " license";
            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, (item + padding).Substring(0, 18) + (creditConsumed.Start.ToString("yyyy/MM/dd") + padding).Substring(0, 18) + (creditConsumed.Expiry.ToString("yyyy/MM/dd") + padding).Substring(0, 18) + padding + padding + creditConsumed.Value.ToString("F2"));
          }
        }
      }
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "");
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, "Donator status :");
      string status = "valid until";
      if (donator.Expired)
        status = "expired at";
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, (status + padding).Substring(0, 18) + ("needed/year" + padding).Substring(0, 18) + "balance");
      // The donator status row shows the expiry date, the needed amount per year ([0]) and the
      // balance ([2]).
      float[] donatorCredit = donator.Credits["donator_license"];
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Global, (donator.Expiry_Date.ToString("yyyy/MM/dd") + padding).Substring(0, 18) + (donatorCredit[0].ToString("F2") + padding).Substring(0, 18) + donatorCredit[2].ToString("F2"));
    }

    /// <summary>Check whether a newer program version is available</summary>
    private void CheckForProgramUpdate()
    {
      string versionInfo;
      // The version file is downloaded from the control folder. An empty download ends the check
      // without output.
      WG.azure.WG_Azure.DownloadFile(this.Azure.ControlDir, "public_version.inf", out versionInfo);
      if (!(versionInfo != ""))
        return;
      // Splitting on '\r' leaves the '\n' of each CRLF at the start of the next line, which is
      // trimmed below. Fewer than three lines ends the check.
      string[] lines = versionInfo.Split('\r');
      if (lines.Length <= 2)
        return;
      lines[2] = lines[2].TrimStart('\n');
      lines[3] = lines[3].TrimStart('\n');
      WG.Common.ConsoleVersion publicVersion = new WG.Common.ConsoleVersion(lines[2]);
      if (!(Grabber.Version < publicVersion))
        return;
      WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Credit, "Program update available !! - Version " + lines[0] + " @" + lines[1], WG.common.logger.Log.OutputType.Both);
    }

    /// <summary>
    /// Converts an older record that has no password field. In that layout field 2 already holds
    /// the ticks of Last_Date, which are 18 digits for current dates, so the configured password is
    /// inserted before them and Update is set to false. A record in the current layout is rebuilt
    /// unchanged, nine fields, with Update true. Both results drop anything after the ninth field.
    /// </summary>
    private static void MigrateLicenseData(string[] lic, string Password, out string DataString, out bool Update)
    {
      Update = true;
      if (Regex.Match(lic[2], "\\d{18}").Success)
      {
        DataString = lic[0] + "," + lic[1] + "," + Password + "," + lic[2] + "," + lic[3] + "," + lic[4] + "," + lic[5] + "," + lic[6] + "," + lic[7];
        Update = false;
      }
      else
        DataString = lic[0] + "," + lic[1] + "," + lic[2] + "," + lic[3] + "," + lic[4] + "," + lic[5] + "," + lic[6] + "," + lic[7] + "," + lic[8];
    }

    /// <summary>Get the actual CreditList from Azure</summary>
    private static void LoadDonator(string Username, out WG.donators.Donator CreditList)
    {
      // The caller always receives a Donator. It is empty when no donators client exists or the
      // user is not listed.
      CreditList = new WG.donators.Donator();
      if (LicenseManager.donatorsClient == null)
        return;
      WG.donators.Donators donators;
      DateTime loaded;
      WG.donators.Utils.Load_Donators(LicenseManager.donatorsClient, typeof (WG.donators.Donators), out donators, out loaded);
      int index;
      // FindDonator looks the user up in the full donators list. Only a found entry (index not -1)
      // is cached in the local donator file.
      WG.donators.Donator.FindDonator(donators, Username, out CreditList, out index);
      if (index == -1)
        return;
      WG.donators.Utils.Save_donator(CreditList, LicenseManager.donatorDataPath, typeof (WG.donators.Donator));
    }

    /// <summary>
    /// Reports a connection when either of two hosts answers an ICMP ping within 3000 ms. The
    /// fallback host is only tried when the first one fails.
    /// </summary>
    public static bool IsInternetAvailable()
    {
      string fallbackHost = "bing.com";
      string primaryHost = "api.ipify.org";
      bool flag = false;
      System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
      try
      {
        // Ping.Send throws, for example when a name cannot be resolved. The exception is swallowed
        // and counts as a failed ping.
        if (ping.Send(primaryHost, 3000).Status == System.Net.NetworkInformation.IPStatus.Success)
          flag = true;
      }
      catch
      {
      }
      if (flag)
        return flag;
      try
      {
        if (ping.Send(fallbackHost, 3000).Status == System.Net.NetworkInformation.IPStatus.Success)
          return true;
      }
      catch
      {
      }
      return flag;
    }

    /// This Class is only for Authentication Purposes
    public class LicenseXmlHelper
    {
      /// <summary>
      /// Static methods that read and update the per-user XML downloaded from Azure. The validation
      /// attribute under wg_user/donator_data/license/validation holds one character per check:
      /// position 1 donator status, 2 email or password, 3 hardware id, 4 data valid.
      /// </summary>
      public LicenseXmlHelper()
      {
      }

      /// <summary>Determine the benefit set from the validation status and store it in the user data and the license data</summary>
      public static void SetBenefitSet(XmlDocument userDoc, LicenseManager.LicenseData licenseData)
      {
        // The benefit_set node must exist in the user XML. Its current text is kept as the result
        // when no rule below replaces it.
        XmlNode benefitNode = userDoc.SelectSingleNode("wg_user/license_data/benefit_set");
        string benefitSet = benefitNode.InnerText;
        // "developer" and "abuser" stored in the user data are never recalculated from the flags.
        if (benefitSet != "developer" && benefitSet != "abuser")
        {
          string validation = userDoc.SelectSingleNode("wg_user/donator_data/license/validation").Attributes[0].Value;
          // The first three flag characters are read as a number and the fourth as the data-valid
          // flag. Example: "1111" gives 111, so "donator_license"; "0111" gives 11, so "donator"
          // with a donator_status node and "registered_user" without one.
          int status = int.Parse(validation.Substring(0, 3));
          bool dataValid = validation.Substring(3, validation.Length - 3) == "1";
          bool isDonator = false;
          if (userDoc.SelectSingleNode("wg_user/donator_data/donator_status") != null)
            isDonator = true;
          if (dataValid)
          {
            if (status == 111)
            {
              benefitSet = "donator_license";
              licenseData.Lic_Valid = true;
            }
            else if (status == 11)
              benefitSet = !isDonator ? "registered_user" : "donator";
            else if (status >= 100 && status <= 110)
              benefitSet = "registered_user";
            else if (status >= 1 && status <= 10)
              benefitSet = !isDonator && status != 10 ? "un_registered_user" : "registered_user";
          }
          else
            benefitSet = "abuser";
        }
        // Only "developer" and the 111 case set Lic_Valid to true here. In all other cases
        // Lic_Valid keeps its earlier value.
        if (benefitSet == "developer")
          licenseData.Lic_Valid = true;
        benefitNode.InnerText = benefitSet;
        licenseData.Benefit_Set = benefitSet;
      }

      /// <summary>Check the donator status end date of the Azure user data and set the matching validation flag</summary>
      /// <param name="userDoc">User Azure data xml file</param>
      /// <param name="statusValid">Donation end date valid</param>
      /// <param name="statusPresent">Donator status available</param>
      public static void CheckDonatorStatus(XmlDocument userDoc, out bool statusValid, out bool statusPresent)
      {
        // The first attribute of donator_status is parsed as the end date. A date from now on
        // counts as valid.
        statusValid = false;
        statusPresent = true;
        XmlNode statusNode = userDoc.SelectSingleNode("wg_user/donator_data/donator_status");
        if (statusNode != null)
        {
          if (DateTime.Parse(statusNode.Attributes[0].Value) >= DateTime.Now)
            statusValid = true;
        }
        else
        {
          statusValid = false;
          // Without a donator_status node, statusPresent is false, and the constructor then skips
          // fetching donator data.
          statusPresent = false;
        }
        // Writes validation flag 1 from the result, creating the validation node if needed.
        if (statusValid)
          LicenseManager.LicenseXmlHelper.SetValidationFlag(userDoc, 1, "1");
        else
          LicenseManager.LicenseXmlHelper.SetValidationFlag(userDoc, 1, "0");
      }

      /// <summary>Checks the Azure userdata registered EMail with the EMail in the license request</summary>
      public static void CheckEmail(XmlDocument userDoc, string eMail, out bool matches)
      {
        XmlNode emailNode = userDoc.SelectSingleNode("wg_user/user_data/email");
        // The comparison ignores case, and the result is written to validation flag 2.
        matches = emailNode.InnerText.ToLower() == eMail.ToLower();
        if (matches)
          LicenseManager.LicenseXmlHelper.SetValidationFlag(userDoc, 2, "1");
        else
          LicenseManager.LicenseXmlHelper.SetValidationFlag(userDoc, 2, "0");
      }

      /// <summary>Checks the Azure userdata registered password with the password in the license request</summary>
      public static void CheckPassword(XmlDocument userDoc, string password, out bool matches)
      {
        matches = false;
        XmlNode passwordNode = userDoc.SelectSingleNode("wg_user/user_data/password");
        // When the password node is missing, the result stays false and no flag is written.
        if (passwordNode == null)
          return;
        // Passwords are compared case-sensitively. The result overwrites flag 2, which the email
        // check wrote before.
        matches = passwordNode.InnerText == password;
        if (matches)
          LicenseManager.LicenseXmlHelper.SetValidationFlag(userDoc, 2, "1");
        else
          LicenseManager.LicenseXmlHelper.SetValidationFlag(userDoc, 2, "0");
      }

      /// <summary>Register the hardware id as secondary id, the previous secondary id is added to the primary ones</summary>
      public static void SetSecondaryHardwareId(XmlDocument userDoc, string hardwareId, out bool updated)
      {
        // Example: primary "A" and secondary "B" become primary "A,B" and secondary equal to the
        // new id. With an empty secondary, the primary gets a trailing comma.
        updated = false;
        XmlAttributeCollection attributes = userDoc.SelectSingleNode("wg_user/donator_data/license/hardware_id").Attributes;
        string secondary = "";
        foreach (XmlAttribute xmlAttribute in attributes)
        {
          if (xmlAttribute.Name == "secondary")
          {
            secondary = xmlAttribute.Value;
            break;
          }
        }
        foreach (XmlAttribute xmlAttribute in attributes)
        {
          if (xmlAttribute.Name == "primary")
            xmlAttribute.Value = xmlAttribute.Value + "," + secondary;
          if (xmlAttribute.Name == "secondary")
            xmlAttribute.Value = hardwareId;
        }
        updated = true;
      }

      /// <summary>Checks the Azure userdata registered HardwareID with the HardwareID in the license request   Modify Azure userdata file allowed hardware_id's i.r.o. allowed update</summary>
      public static void MatchHardwareId(XmlDocument userDoc, LicenseManager.LicenseData licenseData, out bool matched)
      {
        // Accepts the current hardware id by checking the stored ids in attribute order, skipping
        // "allowed". A stored value that matches the current id is replaced by the current id. A
        // value without the trailing "##<digit>##" marker that BuildHardwareId appends resets both
        // slots to the current id. An empty slot is filled with it.
        string hardwareId = licenseData.Hw_Id;
        matched = false;
        XmlNode hardwareNode = userDoc.SelectSingleNode("wg_user/donator_data/license/hardware_id");
        if (hardwareNode != null)
        {
          XmlAttributeCollection attributes = hardwareNode.Attributes;
          string emptySlot = "";
          foreach (XmlAttribute attribute in attributes)
          {
            if (attribute.Name != "allowed")
            {
              if (attribute.Value != "")
              {
                // A value lacking the marker counts as a match and resets primary and secondary to
                // the current id.
                if (Regex.Match(attribute.Value, "##\\d##\\z").Length == 0)
                {
                  LicenseManager.LicenseXmlHelper.ResetHardwareIds(attributes, hardwareId);
                  matched = true;
                  break;
                }
                // A slot may hold a comma-separated list from SetSecondaryHardwareId. A match with
                // any entry collapses the slot to the current id.
                string[] ids = attribute.Value.Split(',');
                for (int index = 0; index < ids.Length; ++index)
                {
                  if (LicenseManager.HardwareIdentity.CompareHardwareIds(hardwareId, ids[index], 1))
                  {
                    attribute.Value = hardwareId;
                    matched = true;
                    break;
                  }
                }
                if (matched)
                  break;
              }
              else
              {
                // Scanning stops at the first empty slot. When no earlier slot matched, that slot
                // is filled with the current id below.
                emptySlot = attribute.Name;
                break;
              }
            }
          }
          if (!matched && emptySlot != "")
          {
            foreach (XmlAttribute attribute in attributes)
            {
              if (attribute.Name == emptySlot)
              {
                attribute.Value = hardwareId;
                matched = true;
                break;
              }
            }
          }
        }
        else
        {
          // Without a hardware_id node, one is created with the current id as primary, an empty
          // secondary and allowed = 2, and it counts as matched.
          if (userDoc.SelectSingleNode("wg_user/donator_data/license") == null)
          {
            XmlNode donatorNode = userDoc.SelectSingleNode("wg_user/donator_data");
            hardwareNode = userDoc.CreateElement("license");
            donatorNode.AppendChild(hardwareNode);
          }
          XmlNode licenseNode = userDoc.SelectSingleNode("wg_user/donator_data/license");
          hardwareNode = userDoc.CreateElement("hardware_id");
          licenseNode.AppendChild(hardwareNode);
          XmlAttribute attribute = userDoc.CreateAttribute("primary");
          attribute.Value = hardwareId;
          hardwareNode.Attributes.Append(attribute);
          attribute = userDoc.CreateAttribute("secondary");
          attribute.Value = "";
          hardwareNode.Attributes.Append(attribute);
          attribute = userDoc.CreateAttribute("allowed");
          attribute.Value = "2";
          hardwareNode.Attributes.Append(attribute);
          licenseNode.AppendChild(hardwareNode);
          matched = true;
        }
        // The result goes into validation flag 3. A match also clears any pending hardware update.
        if (matched)
        {
          LicenseManager.LicenseXmlHelper.SetValidationFlag(userDoc, 3, "1");
          if (licenseData.Hw_Update)
            licenseData.Hw_Update = false;
        }
        else
          LicenseManager.LicenseXmlHelper.SetValidationFlag(userDoc, 3, "0");
      }

      /// <summary>
      /// Replaces the primary id with the current one and clears the secondary id.
      /// </summary>
      private static void ResetHardwareIds(XmlAttributeCollection attributes, string hardwareId)
      {
        foreach (XmlAttribute xmlAttribute in attributes)
        {
          switch (xmlAttribute.Name)
          {
            case "primary":
              xmlAttribute.Value = hardwareId;
              break;
            case "secondary":
              xmlAttribute.Value = "";
              break;
          }
        }
      }

      /// <summary>Set the validation flag of a specific data point</summary>
      public static XmlDocument SetValidationFlag(XmlDocument userDoc, int position, string flag)
      {
        // The document is changed in place and the same instance is returned, so callers may
        // ignore the return value or assign it back.
        XmlDocument xmlDocument = userDoc;
        XmlNode validationNode = xmlDocument.SelectSingleNode("wg_user/donator_data/license/validation");
        if (validationNode != null)
        {
          XmlAttribute attribute = validationNode.Attributes[0];
          string status = attribute.Value;
          // Replaces the character at the one-based position. Example: "1011" with position 2 and
          // flag "1" becomes "111" after the removal and then "1111" after the insert.
          status = status.Substring(0, position - 1) + status.Substring(position);
          status = status.Insert(position - 1, flag);
          attribute.Value = status;
        }
        else
        {
          // Without a validation node, a new four-character license_status is built. The given
          // position gets the flag, position 4 gets "1" and the rest get "0": position 2 with flag
          // "0" gives "0001".
          XmlNode licenseNode = xmlDocument.SelectSingleNode("wg_user/donator_data/license");
          if (licenseNode == null)
          {
            XmlNode donatorNode = xmlDocument.SelectSingleNode("wg_user/donator_data");
            validationNode = xmlDocument.CreateElement("license");
            donatorNode.AppendChild(validationNode);
            licenseNode = xmlDocument.SelectSingleNode("wg_user/donator_data/license");
          }
          validationNode = xmlDocument.CreateElement("validation");
          licenseNode.AppendChild(validationNode);
          XmlAttribute attribute = xmlDocument.CreateAttribute("license_status");
          string status = "";
          for (int index = 1; index < 5; ++index)
          {
            if (index == position)
              status += flag;
            else if (index == 4)
              status += "1";
            else
              status += "0";
          }
          attribute.Value = status;
          validationNode.Attributes.Append(attribute);
          licenseNode.AppendChild(validationNode);
        }
        return xmlDocument;
      }

      /// <summary>Write the request date (when not yet set) and the last access date</summary>
      public static XmlDocument SetDatesStamp(XmlDocument userDoc)
      {
        // The document is changed in place and returned. Both dates are written in yyyy/MM/dd
        // HH:mm form.
        XmlDocument xmlDocument = userDoc;
        string now = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
        XmlNode datesNode = xmlDocument.SelectSingleNode("wg_user/donator_data/license/dates");
        // When the dates node is missing, it is created, together with the license node when
        // needed, and request and last_access are both set to now.
        if (datesNode == null)
        {
          XmlNode licenseNode = xmlDocument.SelectSingleNode("wg_user/donator_data/license");
          if (licenseNode == null)
          {
            XmlNode donatorNode = xmlDocument.SelectSingleNode("wg_user/donator_data");
            licenseNode = userDoc.CreateElement("license");
            donatorNode.AppendChild(licenseNode);
            licenseNode = xmlDocument.SelectSingleNode("wg_user/donator_data/license");
          }
          XmlNode newDates = xmlDocument.CreateElement("dates");
          XmlAttribute requestAttribute = xmlDocument.CreateAttribute("request");
          requestAttribute.Value = now;
          newDates.Attributes.Append(requestAttribute);
          XmlAttribute accessAttribute = xmlDocument.CreateAttribute("last_access");
          accessAttribute.Value = now;
          newDates.Attributes.Append(accessAttribute);
          licenseNode.AppendChild(newDates);
        }
        else
        {
          XmlNode existingDates = xmlDocument.SelectSingleNode("wg_user/donator_data/license/dates");
          foreach (XmlAttribute attribute in existingDates.Attributes)
          {
            // An existing request date is kept and only an empty one is filled. last_access always
            // gets the current time.
            if (attribute.Name == "request" && attribute.Value == "")
              attribute.Value = now;
            if (attribute.Name == "last_access")
              attribute.Value = now;
          }
        }
        return xmlDocument;
      }
    }

    /// <summary>
    /// Values that make up one cached license record. SaveLicense joins them with commas, and the
    /// constructor reads them back by position.
    /// </summary>
    public class LicenseData
    {
      private string userName;
      private string eMail;
      private string passWord;
      private DateTime lastDate;
      private string hwId;
      private bool licValid;
      private string benefitSet;
      private bool hwUpdate;
      private XmlDocument benefitSets;

      /// <summary>Licence holder username from config file</summary>
      public string UserName
      {
        get => this.userName;
        set => this.userName = value;
      }

      /// <summary>Licence holder EMail from config file</summary>
      public string EMail
      {
        get => this.eMail;
        set => this.eMail = value;
      }

      /// <summary>Licence holder password from config file</summary>
      public string PassWord
      {
        get => this.passWord;
        set => this.passWord = value;
      }

      /// <summary>Last userdata download date</summary>
      public DateTime Last_Date
      {
        get => this.lastDate;
        set => this.lastDate = value;
      }

      /// <summary>Hardware Id</summary>
      public string Hw_Id
      {
        get => this.hwId;
        set => this.hwId = value;
      }

      /// <summary>license is valid</summary>
      public bool Lic_Valid
      {
        get => this.licValid;
        set => this.licValid = value;
      }

      /// <summary>Azure benefit set</summary>
      public string Benefit_Set
      {
        get => this.benefitSet;
        set => this.benefitSet = value;
      }

      /// <summary>Hw Update needed</summary>
      public bool Hw_Update
      {
        get => this.hwUpdate;
        set => this.hwUpdate = value;
      }

      /// <summary>Azure benefit set download doc</summary>
      public XmlDocument Azure_Benefit_Sets
      {
        get => this.benefitSets;
        set => this.benefitSets = value;
      }

      public LicenseData()
      {
      }

      /// <summary>Save the userdata locally, encrypted</summary>
      public static void SaveLicense(LicenseManager.LicenseData a, out string b)
      {
        // Layout: user, email, password, Last_Date ticks, hardware id, valid, benefit set,
        // hardware update, then "###" and the benefit XML. Azure_Benefit_Sets must be set before
        // saving, because its OuterXml is written as the last field.
        b = a.userName + "," + a.eMail + "," + a.passWord + "," + a.lastDate.Ticks.ToString() + "," + a.hwId + "," + a.licValid.ToString() + "," + a.benefitSet + "," + a.Hw_Update.ToString() + ",###" + a.benefitSets.OuterXml;
        string encrypted = WG.Common.Utils.Encrypt.EncryptString(b, "");
        // The encrypted line replaces the whole local record at the static path set by the
        // constructor.
        System.IO.File.WriteAllText(LicenseManager.localLicensePath, encrypted);
      }
    }

    /// <summary>
    /// A custom license read from XML and checked against the license request credentials. The
    /// parameterless form stands for "no custom license".
    /// </summary>
    private class CustomLicense
    {
      private readonly string userName;
      private readonly string passWord;
      private readonly DateTime start;
      private readonly DateTime expiry;
      private readonly bool hwidMatchEnable;
      private readonly LicenseManager.BenefitSet custom;
      private readonly bool valid;
      private readonly bool expired;
      private string message;

      /// <summary>Custom license holder username</summary>
      public string UserName => this.userName;

      /// <summary>Custom license holder password</summary>
      public string PassWord => this.passWord;

      /// <summary>The start date of the custom license</summary>
      public DateTime Start => this.start;

      /// <summary>The expiry date of the custom license</summary>
      public DateTime Expiry => this.expiry;

      /// <summary>WebCLient checks hardware id</summary>
      public bool Hwid_Match_Enable => this.hwidMatchEnable;

      /// <summary>The custom benefits data</summary>
      public LicenseManager.BenefitSet Custom => this.custom;

      /// <summary>Custom license is valid</summary>
      public bool Valid => this.valid;

      /// <summary>Custom license expired</summary>
      public bool Expired => this.expired;

      /// <summary>License message</summary>
      public string Message
      {
        get => this.message;
        set => this.message = value;
      }

      public CustomLicense()
      {
        // Without a custom license, hardware matching stays on and the license counts as expired,
        // with Valid false and Custom null.
        this.hwidMatchEnable = true;
        this.expired = true;
      }

      public CustomLicense(string Xml, bool Scr, LicenseManager.LicenseData AU)
      {
        // Scr is true for the encrypted local copy. The downloaded copy arrives as plain XML.
        if (Scr)
          Xml = WG.Common.Utils.Encrypt.DecryptString(Xml, "");
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.LoadXml(Xml);
        XmlNode startNode = xmlDocument.SelectSingleNode("wg_benefits/license/start_date");
        this.start = DateTime.Parse(startNode.InnerText);
        XmlNode userNode = xmlDocument.SelectSingleNode("wg_benefits/license/verification/wgusername");
        this.userName = userNode.InnerText;
        XmlNode passwordNode = xmlDocument.SelectSingleNode("wg_benefits/license/verification/password");
        this.passWord = passwordNode.InnerText;
        // The username comparison ignores case; the password must match exactly. Expiry, hardware
        // matching and the custom set are read only when both match.
        this.valid = this.userName.ToLower() == AU.UserName.ToLower() && this.passWord == AU.PassWord;
        if (this.valid)
        {
          XmlNode expiryNode = xmlDocument.SelectSingleNode("wg_benefits/license/expiry_date");
          this.expiry = DateTime.Parse(expiryNode.InnerText);
          // An expired license is marked not valid but keeps its Custom set and Expiry, which the
          // constructor uses for the 30-day remote cleanup.
          this.expired = this.expiry < DateTime.Now;
          if (this.expired)
          {
            this.valid = false;
            this.message = this.message + "Custom license expired on " + this.expiry.ToString("dd/MM/yyyy");
          }
          // A license ending within the next 14 days adds a warning. Example: expiry 10 days ahead
          // gives the warning, 20 days ahead does not.
          if (this.expiry < DateTime.Now.AddDays(14.0) && this.expiry >= DateTime.Now)
            this.message = this.message + "!! Your 'custom license' will expire on " + this.expiry.ToString("dd/MM/yyyy !!");
          XmlNode matchingNode = xmlDocument.SelectSingleNode("wg_benefits/license/hwid_matching");
          this.hwidMatchEnable = bool.Parse(matchingNode.InnerText);
          XmlNode customNode = xmlDocument.SelectSingleNode("wg_benefits/custom");
          this.custom = new LicenseManager.BenefitSet(customNode, "custom");
        }
        else
          this.message = !Scr ? "Custom license doesn't match the config license request id" : "The locally stored custom license data doesn't match the config license request id";
      }
    }

    /// Legacy types are lacking any defaults !!
    public class BenefitSet
    {
      /// <summary>
      /// Limits and switches of one benefit set, built either from fixed values by name or from a
      /// benefit XML node.
      /// </summary>
      private readonly string name;
      private readonly int delayChannel;
      private readonly int delayIndex;
      private readonly int delayShow;
      private readonly int channelsIni;
      private readonly int channelsTotal;
      private readonly int siteInis;
      private readonly int decryptType;
      private readonly string decryptMode;
      private readonly bool indexOnly;
      private readonly bool postProcessMdb;
      private readonly bool postProcessRex;
      private bool debug;
      private readonly bool abuse;
      private readonly string detailsShow;
      private readonly bool enableDescription;
      private readonly bool enableSubtitle;
      private readonly bool enableOthers;
      private readonly string updateMode;

      /// <summary>Get licence type</summary>
      public string Name => this.name;

      /// <summary>Delay after each channel/day crawl</summary>
      public int Delay_Channel => this.delayChannel;

      /// <summary>Delay after crawling each index site</summary>
      public int Delay_Index => this.delayIndex;

      /// <summary>Delay after crawling each detail page</summary>
      public int Delay_Show => this.delayShow;

      /// <summary>Max channels per siteini file to be used</summary>
      public int Channels_Ini => this.channelsIni;

      /// <summary>Max Number of channels to be crawled</summary>
      public int Channels_Total => this.channelsTotal;

      /// <summary>Max Number of siteinis to be used</summary>
      public int SiteInis => this.siteInis;

      /// <summary>What encrypttypes are enabled</summary>
      public int Decrypt_Type => this.decryptType;

      /// <summary>What decrypting modes are enabled (legacy)</summary>
      public string Decrypt_Mode => this.decryptMode;

      /// <summary>Index file only enable by config</summary>
      public bool Index_Only => this.indexOnly;

      /// <summary>Allow preprocess mdbgsv file</summary>
      public bool PostProcess_Mdb => this.postProcessMdb;

      /// <summary>Allow twostep Rex</summary>
      public bool PostProcess_Rex => this.postProcessRex;

      /// <summary>Debug run enable by config</summary>
      public bool Debug
      {
        get => this.debug;
        set => this.debug = value;
      }

      /// <summary>Abuse flag the program will stop when set </summary>
      public bool Abuse => this.abuse;

      /// <summary>Detail info to be used (translated from "details_show")</summary>
      public string Details_Show => this.detailsShow;

      /// <summary>Description translated from "description"</summary>
      public bool Enable_Description => this.enableDescription;

      /// <summary>Subtitle translated from "subtitle"</summary>
      public bool Enable_Subtitle => this.enableSubtitle;

      /// <summary>Enable Others/translated from "show_times_title_subtitle_description" </summary>
      public bool Enable_Others => this.enableOthers;

      /// <summary>Update mode paramter</summary>
      public string Update_Mode => this.updateMode;

      /// <summary>
      /// Leaves every value at its default, with a null name.
      /// </summary>
      public BenefitSet()
      {
      }

      /// <summary>define specific types to do certain things</summary>
      public BenefitSet(string Lic_type)
      {
        // Only "classic" and "abuser" have fixed values. Any other name leaves all fields at their
        // defaults, with a null name.
        if (!(Lic_type == "classic"))
        {
          if (!(Lic_type == "abuser"))
            return;
          this.name = "abuser";
          this.delayChannel = 100;
          this.delayIndex = 100;
          this.delayShow = 100;
          this.channelsIni = 1;
          this.channelsTotal = 1;
          this.siteInis = 1;
          this.decryptType = 0;
          this.decryptMode = "";
          this.indexOnly = true;
          this.postProcessMdb = false;
          this.postProcessRex = false;
          this.debug = false;
          this.abuse = true;
          this.detailsShow = "tt";
          this.enableDescription = true;
          this.enableOthers = false;
          this.enableOthers = false;
          this.updateMode = "f";
        }
        else
        {
          // The classic values equal what "all" maps to in the XML form: 1000 channels, 100
          // siteinis and decrypt type 2.
          this.name = "classic";
          this.delayChannel = 0;
          this.delayIndex = 0;
          this.delayShow = 0;
          this.channelsIni = 1000;
          this.channelsTotal = 1000;
          this.siteInis = 100;
          this.decryptType = 2;
          this.decryptMode = "all";
          this.indexOnly = false;
          this.postProcessMdb = true;
          this.postProcessRex = true;
          this.debug = false;
          this.abuse = false;
          this.detailsShow = "full";
          this.enableDescription = true;
          this.enableOthers = true;
          this.enableSubtitle = true;
          this.updateMode = "all";
        }
      }

      /// <param name="Lic_node">Benefit data node to be used .. custom licenses</param>
      public BenefitSet(XmlNode Lic_node, string Lic_type)
      {
        // An "abuser" node only sets the Abuse flag and the name. All other limits stay at their
        // defaults.
        this.name = Lic_type;
        if (Lic_node.Name == "abuser")
        {
          this.abuse = true;
        }
        else
        {
          XmlNode delaysNode = Lic_node.SelectSingleNode("delays");
          foreach (XmlAttribute attribute in delaysNode.Attributes)
          {
            switch (attribute.Name)
            {
              case "channel":
                this.delayChannel = int.Parse(attribute.Value);
                break;
              case "index":
                this.delayIndex = int.Parse(attribute.Value);
                break;
              case "show":
                this.delayShow = int.Parse(attribute.Value);
                break;
            }
          }
          XmlNode channelsNode = Lic_node.SelectSingleNode("channels");
          foreach (XmlAttribute attribute in channelsNode.Attributes)
          {
            switch (attribute.Name)
            {
              case "per_ini":
                // "all", in any case, stands for 1000 channels. Any other value must parse as an
                // integer.
                if (attribute.Value.ToLower() == "all")
                  this.channelsIni = 1000;
                else
                  this.channelsIni = int.Parse(attribute.Value);
                break;
              case "total":
                if (attribute.Value.ToLower() == "all")
                  this.channelsTotal = 1000;
                else
                  this.channelsTotal = int.Parse(attribute.Value);
                break;
            }
          }
          // The per-siteini limit is clamped so it is never above the total limit.
          if (this.channelsIni > this.channelsTotal)
            this.channelsIni = this.channelsTotal;
          XmlNode siteInisNode = Lic_node.SelectSingleNode("site_inis");
          // "all" stands for 100 siteinis.
          if (siteInisNode.InnerText.ToLower() == "all")
            this.siteInis = 100;
          else
            this.siteInis = int.Parse(siteInisNode.InnerText);
          XmlNode detailsNode = Lic_node.SelectSingleNode("epg_details");
          foreach (XmlAttribute attribute in detailsNode.Attributes)
          {
            switch (attribute.Name)
            {
              case "index_only":
                this.indexOnly = bool.Parse(attribute.Value);
                break;
              case "show_details":
                this.detailsShow = attribute.Value;
                break;
            }
          }
          // "full" enables description, subtitle and the other details. Otherwise the letters 'd'
          // and 's' in show_details enable description and subtitle, so "tts" enables only
          // subtitles.
          this.enableDescription = this.detailsShow == "full" | this.detailsShow.Contains<char>('d');
          this.enableSubtitle = this.detailsShow == "full" | this.detailsShow.Contains<char>('s');
          this.enableOthers = this.detailsShow == "full";
          XmlNode postprocessNode = Lic_node.SelectSingleNode("postprocess");
          foreach (XmlAttribute attribute in postprocessNode.Attributes)
          {
            switch (attribute.Name)
            {
              case "rex":
                // Each post-processing step is on only when its attribute is exactly "enabled".
                this.postProcessRex = attribute.Value == "enabled";
                break;
              case "mdb":
                this.postProcessMdb = attribute.Value == "enabled";
                break;
            }
          }
          XmlNode decryptNode = Lic_node.SelectSingleNode("decrypt");
          foreach (XmlAttribute attribute in decryptNode.Attributes)
          {
            switch (attribute.Name)
            {
              case "types":
                // "all" maps to decrypt type 2, which the log output shows as "enabled".
                if (attribute.Value.ToLower() == "all")
                  this.decryptType = 2;
                else
                  this.decryptType = int.Parse(attribute.Value);
                break;
              case "mode":
                this.decryptMode = attribute.Value;
                break;
            }
          }
          XmlNode updateModeNode = Lic_node.SelectSingleNode("update_mode");
          this.updateMode = updateModeNode.InnerText;
          XmlNode debugNode = Lic_node.SelectSingleNode("debug");
          this.debug = bool.Parse(debugNode.InnerText);
          this.channelsIni = this.channelsTotal;
        }
      }
    }

    /// <summary>
    /// Builds and compares hardware ids of the form "user#host:ADDR1/ADDR2/##1##". Each ADDR is the
    /// 12-hex-digit physical address of a network adapter.
    /// </summary>
    private static class HardwareIdentity
    {
      /// <summary>Make a hardware_idstring</summary>
      public static void BuildHardwareId(out string data_string, out string encr_data_string)
      {
        data_string = "";
        string userName = Environment.UserName;
        data_string = data_string + userName + "#";
        // The host name comes from the IP global properties. The adapters are enumerated once and
        // filtered by description.
        IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
        NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
        string hostname = ipGlobalProperties.HostName;
        data_string = data_string + hostname + ":";
        List<string> stringList = new List<string>();
        foreach (NetworkInterface networkInterface in allNetworkInterfaces)
        {
          if (!LicenseManager.HardwareIdentity.IsExcludedAdapter(networkInterface.Description.ToLower()))
          {
            string address = "";
            byte[] addressBytes = networkInterface.GetPhysicalAddress().GetAddressBytes();
            for (int index = 0; index < addressBytes.Length; ++index)
              address += addressBytes[index].ToString("X2");
            // Only six-byte addresses, 12 hex digits, are used. An address reading all zeros and
            // duplicates are skipped.
            if (address.Length == 12)
            {
              int result;
              if ((!int.TryParse(address, out result) || result != 0) && !stringList.Contains(address))
              {
                stringList.Add(address);
                data_string = data_string + address + "/";
              }
            }
          }
        }
        // The trailing slash and any spaces are removed before the "/##1##" marker is added.
        // MatchHardwareId uses that marker to recognise ids in this format.
        data_string = data_string.TrimEnd('/').Replace(" ", "");
        string suffix = "/##1##";
        data_string = data_string + suffix;
        char[] charArray = data_string.ToCharArray();
        for (int index = 0; index < charArray.Length; ++index)
        {
          // Characters above 127 become '?', so the id stays ASCII. A user name with accented
          // letters is affected, for example.
          if (charArray[index] > 127)
            charArray[index] = '?';
        }
        data_string = new string(charArray);
        encr_data_string = WG.Common.Utils.Encrypt.EncryptString(data_string, "");
      }

      /// <summary>Check for some hardware combinations that are restricted                           to be used by the HardwareID</summary>
      private static bool IsExcludedAdapter(string tmp_string)
      {
        // An adapter whose lowercased description contains any of these fragments is left out of
        // the id. This covers remote-access, VPN, virtual, Bluetooth and loopback adapters, and
        // the match is by substring, so short fragments can match inside longer words.
        foreach (string str in new List<string>()
        {
          "teamviewer",
          "anydesk",
          "logmein",
          "webex",
          "join.me",
          "dwservice",
          "vnc",
          "ammyy",
          "supremo",
          "mikogo",
          "splashtop",
          "nomachine",
          "parallels",
          "cyberghost",
          "surfshark",
          "expressvpn",
          "nordvpn",
          "ipvanish",
          "pia",
          "hotspot",
          "windscribe",
          "tunnelbear",
          "strongvpn",
          "virtual",
          "bluetooth",
          "loopback"
        })
        {
          if (tmp_string.Contains(str))
            return true;
        }
        return false;
      }

      /// <summary>Returns true when the host names match and at least the given number of adapter addresses match</summary>
      public static bool CompareHardwareIds(string a, string b, int l)
      {
        // Everything before ':' (user name, '#' and host name) must match, ignoring case.
        // Otherwise the ids differ, whatever their addresses.
        if (a.Split(':')[0].ToLower() != b.Split(':')[0].ToLower())
          return false;
        List<string> firstAddresses = new List<string>();
        foreach (string str in a.Split(':')[1].Split('/'))
        {
          // Empty entries and the "##" marker are skipped, so only adapter addresses are counted.
          if (str != "" && !str.StartsWith("##"))
            firstAddresses.Add(str);
        }
        List<string> secondAddresses = new List<string>();
        foreach (string str in b.Split(':')[1].Split('/'))
        {
          if (str != "" && !str.StartsWith("##"))
            secondAddresses.Add(str);
        }
        // If either id lists no addresses, the prefix match alone is enough.
        if (firstAddresses.Count <= 0 || secondAddresses.Count <= 0)
          return true;
        int num = 0;
        // The smaller list is checked against the larger one and the common addresses are counted.
        // Example: AAA/BBB against BBB/CCC gives 1, which passes the minimum of 1 used by the
        // callers.
        if (firstAddresses.Count <= secondAddresses.Count)
        {
          foreach (string str in firstAddresses)
          {
            if (secondAddresses.Contains(str))
              ++num;
          }
        }
        else
        {
          foreach (string str in secondAddresses)
          {
            if (firstAddresses.Contains(str))
              ++num;
          }
        }
        return num >= l;
      }
    }
  }
}
