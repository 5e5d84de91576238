/*
 * Value holders that come in pairs sharing the same property names. ProgramInfo2, ExtraStringInfo
 * and EpisodeInfo keep one string per property, each starting as an empty string.
 * ProgramArrayInfo, ExtraListInfo and EpisodeArrayInfo keep a Dictionary<int, string[]> or
 * List<string> under the same names, and fill every property in their constructors by reflection,
 * so nothing reads as null after construction unless it is later set to null. ProgramInfo2 also
 * keeps a private key-value store for values without a property, written by StoreValue, read by
 * TryGetStoredValue and emptied by ClearValues. Each pair implements one generic interface with a
 * different type argument.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Xmltv
{
  /// <summary>
  /// Holder for xmltv targets.
  /// </summary>
  class ProgramInfo2 : IShowInfo<string>
  {
    /// <summary>
    /// Every string property here starts as an empty string rather than null, so a fresh instance
    /// can be read or compared without a null check. The setters store whatever they are given,
    /// null included.
    /// </summary>
    private string _title = "";
    public string title { get { return _title; } set { _title = value; } }

    /// <summary>
    /// titleoriginal and titlelanguage are independent strings; nothing in this class ties them to
    /// title or checks what they contain.
    /// </summary>
    private string _titleoriginal = "";
    public string titleoriginal { get { return _titleoriginal; } set { _titleoriginal = value; } }

    private string _titlelanguage = ""; 
    public string titlelanguage { get { return _titlelanguage; } set { _titlelanguage = value; } }

    private string _showicon = "";
    public string showicon { get { return _showicon; } set { _showicon = value; } }

    private string _director = "";
    public string director { get { return _director; } set { _director = value; } }

    private string _actor = "";
    public string actor { get { return _actor; } set { _actor = value; } }

    private string _presenter = "";
    public string presenter { get { return _presenter; } set { _presenter = value; } }

    private string _producer = "";
    public string producer { get { return _producer; } set { _producer = value; } }

    private string _writer = "";
    public string writer { get { return _writer; } set { _writer = value; } }

    private string _composer = "";
    public string composer { get { return _composer; } set { _composer = value; } }

    private string _commentator = "";
    public string commentator { get { return _commentator; } set { _commentator = value; } }

    private string _rating = "";
    public string rating { get { return _rating; } set { _rating = value; } }

    private string _ratingicon = "";
    public string ratingicon { get { return _ratingicon; } set { _ratingicon = value; } }

    private string _subtitle = "";
    public string subtitle { get { return _subtitle; } set { _subtitle = value; } }

    private string _description = "";
    public string description { get { return _description; } set { _description = value; } }

    private string _category = "";
    public string category { get { return _category; } set { _category = value; } }

    private string _productiondate = "";
    public string productiondate { get { return _productiondate; } set { _productiondate = value; } }

    private string _starrating = "";
    public string starrating { get { return _starrating; } set { _starrating = value; } }

    private string _episode = "";
    public string episode { get { return _episode; } set { _episode = value; } }

    private string _videoaspect = "";
    public string videoaspect { get { return _videoaspect; } set { _videoaspect = value; } }

    private string _videoquality = "";
    public string videoquality { get { return _videoquality; } set { _videoquality = value; } }

    /// <summary>
    /// subtitles is a separate property from subtitle above. Name lookups must spell it exactly, or
    /// they will reach the other field.
    /// </summary>
    private string _subtitles = "";
    public string subtitles { get { return _subtitles; } set { _subtitles = value; } }

    private string _premiere = "";
    public string premiere { get { return _premiere; } set { _premiere = value; } }

    private string _previousshown = "";
    public string previousshown { get { return _previousshown; } set { _previousshown = value; } }

    private string _url = "";
    /// <summary>
    /// Url is capitalised, unlike the lower-case fields before it. GetProperty matches names
    /// case-sensitively by default, so a lookup for "url" finds nothing.
    /// </summary>
    public string Url { get { return _url; } set { _url = value; } }

    private string _country = ""; 
    public string country { get { return _country; } set { _country = value; } }
    
    /// <summary>
    /// CustomValue1 to CustomValue9 are plain string slots with no fixed meaning in this class;
    /// each starts empty like the named fields.
    /// </summary>
    private string _customValue1 = "";
    public string CustomValue1 { get { return _customValue1; } set { _customValue1 = value; } }

    private string _customValue2 = "";
    public string CustomValue2 { get { return _customValue2; } set { _customValue2 = value; } }

    private string _customValue3 = "";
    public string CustomValue3 { get { return _customValue3; } set { _customValue3 = value; } }
		
    private string _customValue4 = "";
    public string CustomValue4 { get { return _customValue4; } set { _customValue4 = value; } }

    private string _customValue5 = "";
    public string CustomValue5 { get { return _customValue5; } set { _customValue5 = value; } }

    private string _customValue6 = "";
    public string CustomValue6 { get { return _customValue6; } set { _customValue6 = value; } }

    private string _customValue7 = "";
    public string CustomValue7 { get { return _customValue7; } set { _customValue7 = value; } }

    private string _customValue8 = "";
    public string CustomValue8 { get { return _customValue8; } set { _customValue8 = value; } }

    private string _customValue9 = "";
    public string CustomValue9 { get { return _customValue9; } set { _customValue9 = value; } }
    
    /// <summary>
    /// gara_vars holds values for keys that have no matching property. It is created once in the
    /// constructor and never replaced, so StoreValue, TryGetStoredValue and ClearValues all work on
    /// the same instance.
    /// </summary>
    private Dictionary<string, string> gara_vars;

    /// <summary>
    /// Constructor
    /// </summary>
    public ProgramInfo2()
    {
      // The default string comparer is ordinal and case-sensitive, so keys "Foo" and "foo" are
      // stored as two separate entries.
      gara_vars = new Dictionary<string, string>();
    }

    /// <summary>
    /// Store a value that has no property of its own
    /// </summary>
    /// <param name="Key">Variable name</param>
    /// <param name="Val">Variable value</param>
    public void StoreValue(string Key, string Val)
    {
      // An existing key is overwritten whatever the new value is, including an empty string. For
      // example, StoreValue("k", "a") followed by StoreValue("k", "") leaves "" stored, and
      // TryGetStoredValue still returns true. A null Key throws ArgumentNullException from
      // ContainsKey.
      if (gara_vars.ContainsKey(Key)) // update
      {
        gara_vars[Key] = Val;
        return;
      }
      // A new key is added only when its value is not the empty string, so StoreValue("k", "") on
      // an absent key leaves it absent and TryGetStoredValue reports false. A null Val is not
      // equal to "", so it is added.
      if (Val != "") gara_vars.Add(Key, Val); // add to dict
    }

    /// <summary>
    /// Get a value that has no property of its own
    /// </summary>
    /// <param name="key">Variable name</param>
    /// <param name="Ret">Variable value</param>
    /// <returns>Variable found</returns>
    public bool TryGetStoredValue(string key, out string Ret)
    {
      // On a hit the stored value comes back as it is. That can be "" if the entry was overwritten
      // with an empty string, or null if null was stored.
      if (gara_vars.ContainsKey(key))
      {
        Ret = gara_vars[key];
        return true;
      }
      // A miss sets Ret to the empty string rather than null, so callers that ignore the return
      // value still get a usable string.
      Ret = "";
      return false;
    }
    
    /// <summary>
    /// Clear
    /// </summary>
    public void ClearValues()
    {
      // Only the side dictionary is emptied. The typed properties keep their current values, so
      // reusing an instance leaves those fields as they were.
      gara_vars.Clear();
    }
  }

  /// <summary>
  /// Class to hold the xmltv targets as numbered string lists
  /// </summary>
  class ProgramArrayInfo : IShowInfo<Dictionary<int,string[]>>
  {
    /// <summary>
    /// These backing fields start as null. The constructor replaces each one through its property,
    /// so after construction every property holds its own empty dictionary.
    /// </summary>
    private Dictionary<int, string[]> _title; 
    public Dictionary<int, string[]> title { get { return _title; } set { _title = value; } }

    private Dictionary<int, string[]> _titleoriginal;
    public Dictionary<int, string[]> titleoriginal { get { return _titleoriginal; } set { _titleoriginal = value; } }

    private Dictionary<int, string[]> _titlelanguage;
    public Dictionary<int, string[]> titlelanguage { get { return _titlelanguage; } set { _titlelanguage = value; } }
    
    private Dictionary<int, string[]> _showicon;
    public Dictionary<int, string[]> showicon { get { return _showicon; } set { _showicon = value; } }
    
    private Dictionary<int, string[]> _director;
    public Dictionary<int, string[]> director { get { return _director; } set { _director = value; } }
    
    private Dictionary<int, string[]> _actor;
    public Dictionary<int, string[]> actor { get { return _actor; } set { _actor = value; } }
    
    private Dictionary<int, string[]> _presenter;
    public Dictionary<int, string[]> presenter { get { return _presenter; } set { _presenter = value; } }
    
    private Dictionary<int, string[]> _producer;
    public Dictionary<int, string[]> producer { get { return _producer; } set { _producer = value; } }
    
    private Dictionary<int, string[]> _writer;
    public Dictionary<int, string[]> writer { get { return _writer; } set { _writer = value; } }
    
    private Dictionary<int, string[]> _composer;
    public Dictionary<int, string[]> composer { get { return _composer; } set { _composer = value; } }
    
    private Dictionary<int, string[]> _commentator;
    public Dictionary<int, string[]> commentator { get { return _commentator; } set { _commentator = value; } }
    
    private Dictionary<int, string[]> _rating;
    public Dictionary<int, string[]> rating { get { return _rating; } set { _rating = value; } }
    
    private Dictionary<int, string[]> _ratingicon;
    public Dictionary<int, string[]> ratingicon { get { return _ratingicon; } set { _ratingicon = value; } }
    
    private Dictionary<int, string[]> _subtitle;
    public Dictionary<int, string[]> subtitle { get { return _subtitle; } set { _subtitle = value; } }
    
    private Dictionary<int, string[]> _description;
    public Dictionary<int, string[]> description { get { return _description; } set { _description = value; } }
    
    private Dictionary<int, string[]> _category;
    public Dictionary<int, string[]> category { get { return _category; } set { _category = value; } }
    
    private Dictionary<int, string[]> _productiondate;
    public Dictionary<int, string[]> productiondate { get { return _productiondate; } set { _productiondate = value; } }
    
    private Dictionary<int, string[]> _starrating;
    public Dictionary<int, string[]> starrating { get { return _starrating; } set { _starrating = value; } }
    
    private Dictionary<int, string[]> _episode;
    public Dictionary<int, string[]> episode { get { return _episode; } set { _episode = value; } }
    
    private Dictionary<int, string[]> _videoaspect;
    public Dictionary<int, string[]> videoaspect { get { return _videoaspect; } set { _videoaspect = value; } }
    
    private Dictionary<int, string[]> _videoquality;
    public Dictionary<int, string[]> videoquality { get { return _videoquality; } set { _videoquality = value; } }
    
    private Dictionary<int, string[]> _subtitles;
    public Dictionary<int, string[]> subtitles { get { return _subtitles; } set { _subtitles = value; } }
    
    private Dictionary<int, string[]> _premiere;
    public Dictionary<int, string[]> premiere { get { return _premiere; } set { _premiere = value; } }
    
    private Dictionary<int, string[]> _previousshown;
    public Dictionary<int, string[]> previousshown { get { return _previousshown; } set { _previousshown = value; } }
    
    private Dictionary<int, string[]> _url;
    /// <summary>
    /// The names match ProgramInfo2 one for one, including the capitalised Url, so a property name
    /// taken from one class finds its counterpart here.
    /// </summary>
    public Dictionary<int, string[]> Url { get { return _url; } set { _url = value; } }
    
    private Dictionary<int, string[]> _country;
    public Dictionary<int, string[]> country { get { return _country; } set { _country = value; } }
    
    /// <summary>
    /// CustomValue1 to CustomValue9 have the same dictionary shape as the named fields, so code
    /// that handles one property of this class can treat any of them alike.
    /// </summary>
    private Dictionary<int, string[]> _customValue1;
    public Dictionary<int, string[]> CustomValue1 { get { return _customValue1; } set { _customValue1 = value; } }
    
    private Dictionary<int, string[]> _customValue2;
    public Dictionary<int, string[]> CustomValue2 { get { return _customValue2; } set { _customValue2 = value; } }
    
    private Dictionary<int, string[]> _customValue3;
    public Dictionary<int, string[]> CustomValue3 { get { return _customValue3; } set { _customValue3 = value; } }
   		
    private Dictionary<int, string[]> _customValue4;
    public Dictionary<int, string[]> CustomValue4 { get { return _customValue4; } set { _customValue4 = value; } }
    
    private Dictionary<int, string[]> _customValue5;
    public Dictionary<int, string[]> CustomValue5 { get { return _customValue5; } set { _customValue5 = value; } }
    
    private Dictionary<int, string[]> _customValue6;
    public Dictionary<int, string[]> CustomValue6 { get { return _customValue6; } set { _customValue6 = value; } }
    
    private Dictionary<int, string[]> _customValue7;
    public Dictionary<int, string[]> CustomValue7 { get { return _customValue7; } set { _customValue7 = value; } }
    
    private Dictionary<int, string[]> _customValue8;
    public Dictionary<int, string[]> CustomValue8 { get { return _customValue8; } set { _customValue8 = value; } }

    private Dictionary<int, string[]> _customValue9;
    public Dictionary<int, string[]> CustomValue9 { get { return _customValue9; } set { _customValue9 = value; } }
      
    /// <summary>
    /// Constructor
    /// </summary>
    public ProgramArrayInfo()
    {
      // GetType() returns the runtime type, so a subclass's public properties are filled as well.
      // GetProperties() with no flags returns public instance and static properties. All of them
      // here are writable Dictionary<int, string[]>, so SetValue succeeds for each; a public
      // property of another type, or one without a setter, would make this constructor throw.
      foreach (PropertyInfo pi in this.GetType().GetProperties())
      {
        // A new dictionary is made for each property, so no two properties share an instance and
        // adding to title leaves the others empty. The null third argument is the index list,
        // which non-indexed properties take as null.
        pi.SetValue(this, new Dictionary<int, string[]>(), null);
      }
    }
  }

  /// <summary>
  /// Class to hold the extra values as strings
  /// </summary>
  class ExtraStringInfo : ITempValues<string>
  {
    /// <summary>
    /// ExtraValue1 to ExtraValue9 start empty and share their names with the list properties of
    /// ExtraListInfo.
    /// </summary>
    private string _extraValue1 = "";
    public string ExtraValue1 { get { return _extraValue1; } set { _extraValue1 = value; } }

    private string _extraValue2 = "";
    public string ExtraValue2 { get { return _extraValue2; } set { _extraValue2 = value; } }

    private string _extraValue3 = "";
    public string ExtraValue3 { get { return _extraValue3; } set { _extraValue3 = value; } }

    private string _extraValue4 = "";
    public string ExtraValue4 { get { return _extraValue4; } set { _extraValue4 = value; } }

    private string _extraValue5 = "";
    public string ExtraValue5 { get { return _extraValue5; } set { _extraValue5 = value; } }

    private string _extraValue6 = "";
    public string ExtraValue6 { get { return _extraValue6; } set { _extraValue6 = value; } }

    private string _extraValue7 = "";
    public string ExtraValue7 { get { return _extraValue7; } set { _extraValue7 = value; } }

    private string _extraValue8 = "";
    public string ExtraValue8 { get { return _extraValue8; } set { _extraValue8 = value; } }

    private string _extraValue9 = "";
    public string ExtraValue9 { get { return _extraValue9; } set { _extraValue9 = value; } }
  }
  
  /// <summary>
  /// Class to hold the extra values as string lists
  /// </summary>
  class ExtraListInfo : ITempValues<List<string>>
  {
    /// <summary>
    /// Fields start null and are filled by the constructor. A caller who later sets a property to
    /// null brings the null back.
    /// </summary>
    private List<string> _extraValue1;
    public List<string> ExtraValue1 { get { return _extraValue1; } set { _extraValue1 = value; } }
    
    private List<string> _extraValue2;
    public List<string> ExtraValue2 { get { return _extraValue2; } set { _extraValue2 = value; } }
    
    private List<string> _extraValue3;
    public List<string> ExtraValue3 { get { return _extraValue3; } set { _extraValue3 = value; } }
    
    private List<string> _extraValue4;
    public List<string> ExtraValue4 { get { return _extraValue4; } set { _extraValue4 = value; } }
    
    private List<string> _extraValue5;
    public List<string> ExtraValue5 { get { return _extraValue5; } set { _extraValue5 = value; } }
    
    private List<string> _extraValue6;
    public List<string> ExtraValue6 { get { return _extraValue6; } set { _extraValue6 = value; } }
    
    private List<string> _extraValue7;
    public List<string> ExtraValue7 { get { return _extraValue7; } set { _extraValue7 = value; } }
    
    private List<string> _extraValue8;
    public List<string> ExtraValue8 { get { return _extraValue8; } set { _extraValue8 = value; } }

    private List<string> _extraValue9;
    public List<string> ExtraValue9 { get { return _extraValue9; } set { _extraValue9 = value; } }

    /// <summary>
    /// Constructor
    /// </summary>
    public ExtraListInfo()
    {
      // Same reflection pass as in ProgramArrayInfo, giving each ExtraValue property its own empty
      // List<string>. Every public property here is a writable List<string>, which SetValue
      // requires.
      foreach (PropertyInfo pi in this.GetType().GetProperties())
      {
        pi.SetValue(this, new List<string>(), null);
      }
    }
  }
  
  /// <summary>
  /// Class to hold the episode targets as strings
  /// </summary>
  class EpisodeInfo : IEpisodeInfo<string>
  {
    /// <summary>
    /// Episode fields start as empty strings, like those of ProgramInfo2. Some names, such as
    /// title, description and country, appear in both classes, but this class has no side
    /// dictionary, so a value without a property has nowhere to go here.
    /// </summary>
    private string _title = "";
    public string title { get { return _title; } set { _title = value; } }

    private string _subtitle = "";
    public string subtitle { get { return _subtitle; } set { _subtitle = value; } }

    private string _episodetitlelist = "";
    public string episodetitlelist { get { return _episodetitlelist; } set { _episodetitlelist = value; } }

    private string _episode_id = "";
    public string episode_id { get { return _episode_id; } set { _episode_id = value; } }

    private string _episodenumlist = "";
    public string episodenumlist { get { return _episodenumlist; } set { _episodenumlist = value; } }

    private string _episode = "";
    public string episode { get { return _episode; } set { _episode = value; } }

    private string _episodeabsolute = "";
    public string episodeabsolute { get { return _episodeabsolute; } set { _episodeabsolute = value; } }

    private string _productiondate = "";
    public string productiondate { get { return _productiondate; } set { _productiondate = value; } }

    private string _actor = "";
    public string actor { get { return _actor; } set { _actor = value; } }
      
    private string _director = "";
    public string director { get { return _director; } set { _director = value; } }
      
    private string _producer = "";
    public string producer { get { return _producer; } set { _producer = value; } }
    
    private string _starrating = "";
    public string starrating { get { return _starrating; } set { _starrating = value; } }

    /// <summary>
    /// starratingvotes is separate from starrating. Both start empty, and nothing here keeps them
    /// consistent with each other.
    /// </summary>
    private string _starratingvotes = "";
    public string starratingvotes { get { return _starratingvotes; } set { _starratingvotes = value; } }

    private string _commentsummary = "";
    public string commentsummary { get { return _commentsummary; } set { _commentsummary = value; } }
      
    private string _review = "";
    public string review { get { return _review; } set { _review = value; } }
      
    private string _plot = "";
    /// <summary>
    /// Plot is capitalised while its neighbours are lower-case, so name lookups must use "Plot"
    /// exactly.
    /// </summary>
    public string Plot { get { return _plot; } set { _plot = value; } } 
      
    private string _description = "";
    public string description { get { return _description; } set { _description = value; } }

    private string _showicon = "";
    public string showicon { get { return _showicon; } set { _showicon = value; } }

    private string _category = "";
    public string category { get { return _category; } set { _category = value; } }

    private string _country = "";
    public string country { get { return _country; } set { _country = value; } }
      
    /// <summary>
    /// ScratchValue1 to ScratchValue9 are extra string slots with no fixed meaning in this class,
    /// each starting empty.
    /// </summary>
    private string _scratchValue1 = "";
    public string ScratchValue1 { get { return _scratchValue1; } set { _scratchValue1 = value; } }

    private string _scratchValue2 = "";
    public string ScratchValue2 { get { return _scratchValue2; } set { _scratchValue2 = value; } }

    private string _scratchValue3 = "";
    public string ScratchValue3 { get { return _scratchValue3; } set { _scratchValue3 = value; } }
		
    private string _scratchValue4 = "";
    public string ScratchValue4 { get { return _scratchValue4; } set { _scratchValue4 = value; } }

    private string _scratchValue5 = "";
    public string ScratchValue5 { get { return _scratchValue5; } set { _scratchValue5 = value; } }

    private string _scratchValue6 = "";
    public string ScratchValue6 { get { return _scratchValue6; } set { _scratchValue6 = value; } }

    private string _scratchValue7 = "";
    public string ScratchValue7 { get { return _scratchValue7; } set { _scratchValue7 = value; } }

    private string _scratchValue8 = "";
    public string ScratchValue8 { get { return _scratchValue8; } set { _scratchValue8 = value; } }

    private string _scratchValue9 = "";
    public string ScratchValue9 { get { return _scratchValue9; } set { _scratchValue9 = value; } }

    /// <summary>
    /// variable_element keeps its underscore, as episode_id does, and both must be looked up with
    /// it.
    /// </summary>
    private string _variable_element = "";
    public string variable_element { get { return _variable_element; } set { _variable_element = value; } }
  }

  /// <summary>
  /// Class to hold the episode targets as numbered string lists
  /// </summary>
  class EpisodeArrayInfo : IEpisodeInfo<Dictionary<int, string[]>>
  {
    /// <summary>
    /// Each property mirrors the same-named string property of EpisodeInfo, in the same order, but
    /// holds a Dictionary&lt;int, string[]&gt;. The backing fields stay null until the constructor
    /// runs.
    /// </summary>
    private Dictionary<int, string[]> _title;
    public Dictionary<int, string[]> title { get { return _title; } set { _title = value; } }

    private Dictionary<int, string[]> _subtitle;
    public Dictionary<int, string[]> subtitle { get { return _subtitle; } set { _subtitle = value; } }

    private Dictionary<int, string[]> _episodetitlelist;
    public Dictionary<int, string[]> episodetitlelist { get { return _episodetitlelist; } set { _episodetitlelist = value; } }

    private Dictionary<int, string[]> _episode_id;
    public Dictionary<int, string[]> episode_id { get { return _episode_id; } set { _episode_id = value; } }

    private Dictionary<int, string[]> _episodenumlist;
    public Dictionary<int, string[]> episodenumlist { get { return _episodenumlist; } set { _episodenumlist = value; } }

    private Dictionary<int, string[]> _episode;
    public Dictionary<int, string[]> episode { get { return _episode; } set { _episode = value; } }

    private Dictionary<int, string[]> _episodeabsolute;
    public Dictionary<int, string[]> episodeabsolute { get { return _episodeabsolute; } set { _episodeabsolute = value; } }

    private Dictionary<int, string[]> _productiondate;
    public Dictionary<int, string[]> productiondate { get { return _productiondate; } set { _productiondate = value; } }

    private Dictionary<int, string[]> _actor;
    public Dictionary<int, string[]> actor { get { return _actor; } set { _actor = value; } }

    private Dictionary<int, string[]> _director;
    public Dictionary<int, string[]> director { get { return _director; } set { _director = value; } }

    private Dictionary<int, string[]> _producer;
    public Dictionary<int, string[]> producer { get { return _producer; } set { _producer = value; } }

    private Dictionary<int, string[]> _starrating;
    public Dictionary<int, string[]> starrating { get { return _starrating; } set { _starrating = value; } }

    private Dictionary<int, string[]> _starratingvotes;
    public Dictionary<int, string[]> starratingvotes { get { return _starratingvotes; } set { _starratingvotes = value; } }

    private Dictionary<int, string[]> _commentsummary;
    public Dictionary<int, string[]> commentsummary { get { return _commentsummary; } set { _commentsummary = value; } }

    private Dictionary<int, string[]> _review;
    public Dictionary<int, string[]> review { get { return _review; } set { _review = value; } }

    private Dictionary<int, string[]> _plot;
    /// <summary>
    /// Plot keeps its capital P here too, matching EpisodeInfo.
    /// </summary>
    public Dictionary<int, string[]> Plot { get { return _plot; } set { _plot = value; } }

    private Dictionary<int, string[]> _description;
    public Dictionary<int, string[]> description { get { return _description; } set { _description = value; } }

    private Dictionary<int, string[]> _showicon;
    public Dictionary<int, string[]> showicon { get { return _showicon; } set { _showicon = value; } }

    private Dictionary<int, string[]> _category;
    public Dictionary<int, string[]> category { get { return _category; } set { _category = value; } }

    private Dictionary<int, string[]> _country;
    public Dictionary<int, string[]> country { get { return _country; } set { _country = value; } }

    /// <summary>
    /// ScratchValue1 to ScratchValue9 match the scratch strings of EpisodeInfo by name and are
    /// filled by the constructor like the named fields.
    /// </summary>
    private Dictionary<int, string[]> _scratchValue1;
    public Dictionary<int, string[]> ScratchValue1 { get { return _scratchValue1; } set { _scratchValue1 = value; } }

    private Dictionary<int, string[]> _scratchValue2;
    public Dictionary<int, string[]> ScratchValue2 { get { return _scratchValue2; } set { _scratchValue2 = value; } }

    private Dictionary<int, string[]> _scratchValue3;
    public Dictionary<int, string[]> ScratchValue3 { get { return _scratchValue3; } set { _scratchValue3 = value; } }

    private Dictionary<int, string[]> _scratchValue4;
    public Dictionary<int, string[]> ScratchValue4 { get { return _scratchValue4; } set { _scratchValue4 = value; } }

    private Dictionary<int, string[]> _scratchValue5;
    public Dictionary<int, string[]> ScratchValue5 { get { return _scratchValue5; } set { _scratchValue5 = value; } }

    private Dictionary<int, string[]> _scratchValue6;
    public Dictionary<int, string[]> ScratchValue6 { get { return _scratchValue6; } set { _scratchValue6 = value; } }

    private Dictionary<int, string[]> _scratchValue7;
    public Dictionary<int, string[]> ScratchValue7 { get { return _scratchValue7; } set { _scratchValue7 = value; } }

    private Dictionary<int, string[]> _scratchValue8;
    public Dictionary<int, string[]> ScratchValue8 { get { return _scratchValue8; } set { _scratchValue8 = value; } }

    private Dictionary<int, string[]> _scratchValue9;
    public Dictionary<int, string[]> ScratchValue9 { get { return _scratchValue9; } set { _scratchValue9 = value; } }

    private Dictionary<int, string[]> _variable_element;
    public Dictionary<int, string[]> variable_element { get { return _variable_element; } set { _variable_element = value; } }

    /// <summary>
    /// Constructor
    /// </summary>
    public EpisodeArrayInfo()
    {
      // Fills each public property (30 are declared here) with its own empty dictionary by
      // reflection, as ProgramArrayInfo does. GetType() also picks up subclass properties, and any
      // public property that is not a writable Dictionary<int, string[]> would make construction
      // throw.
      foreach (PropertyInfo pi in this.GetType().GetProperties())
      {
        // The dictionaries start empty, so checking Count or ContainsKey on any property gives 0
        // or false rather than a NullReferenceException.
        pi.SetValue(this, new Dictionary<int, string[]>(), null);
      }
    }
  }
}
