/*
 * Extracts values from a source text, which the debug log calls the html source, by following an
 * array of scrub strings. The first scrub string holds a type and its arguments, and the later
 * ones mark block and element boundaries. ComposeString substitutes placeholders into those
 * markers and cuts the source into blocks, then cuts each block into '|'-joined elements. It
 * filters the elements through ElementSelector passes and shapes the result as single, multi or
 * url output. It can then re-split the result on custom separators and cap how many values are
 * kept. The static helpers check whether a long value, read as Unix seconds, Unix milliseconds or
 * DateTime ticks, lands between 2000 and 2100, and a nested DateTimeParser exposes a day plus
 * start and stop times.
 */
using System;
using System.Text;
using WG.common.logger;
using WG.common.xmltv;
using WG.Common;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

/*
 * parses string/regex to element
 */
namespace Xmltv
{
    internal partial class ElementProcessor
    {
        /// <summary>
        /// Returns the extracted values joined by '|'. A null source gives "", and so does a
        /// scrubStrings array that is null or has fewer than two entries. For a non-regex type the
        /// entries are positional: [type(args), blockStart, elementStart, elementEnd, blockEnd],
        /// and a url type inserts a head string after the type. Trailing markers may be left out
        /// and then become null. The caller's array is changed in place by the escape-sequence
        /// step. isTopLevel separates an outer call from one nested inside another composition.
        /// </summary>
        public string ComposeString (string source, string[] scrubStrings, bool isTopLevel)
        {
            // Read once so that every marker below gets the same decision about mdb placeholders;
            // currentMatch is static, so it is shared beyond this instance.
            var hasMdb = LocalDbRebuilder.currentMatch != null;
            // An outer call starts with debugging off, so a debug flag from an earlier call does
            // not carry over; a nested call keeps the flag of the call that contains it.
            if (isTopLevel) this.debugEnabled = false;
            // string.Compare returns 0 here only when source itself is null; an empty source goes
            // on and produces an empty result.
            if (string.Compare(source, null) == 0) return "";
            var result = new StringBuilder("");
            if (scrubStrings != null && scrubStrings.Length > 1)
            {
                // Any type entry that contains "regex" is handed over whole to ComposeScrubString,
                // and its builder becomes the result.
                if (scrubStrings[0].Contains("regex")) result = this.ComposeScrubString(source, scrubStrings, isTopLevel);
                else
                {
                    string[] selectedBlocks, elements;
                    var separators = new string[1];
                    var splitOptions = StringSplitOptions.None;
                    // The type is the text before the first '(' with spaces trimmed, so
                    // "multi(max=3)" gives "multi"; a type entry with no '(' is used whole.
                    var scrubType = scrubStrings[0].Split('(', splitOptions)[0].Trim();
                    // Counts the entries consumed before the block markers, so each marker below
                    // reads scrubStrings[argIndex + 1] and then advances it.
                    var argIndex = 0;
                    var typeArgs = "";
                    string blockStart, elementStart, elementEnd, blockEnd;
                    var headString = "";

                    // For url output the second entry is a head string that is later put in front
                    // of the extracted value, which shifts all markers one slot right.
                    if (scrubType == "url")
                    {
                        headString = scrubStrings[1];
                        // Placeholders are written in single quotes: 'index_variable_element'
                        // takes the channel's variable element.
                        headString = headString.Replace("'index_variable_element'", this.ChannelToUpdate.VariableElement);
                        // Every public property of ExtraStringInfo is looked up by reflection, and
                        // 'global_<Name>' is replaced with that property's value on the channel's
                        // Globals. Because the value is turned into text with ToString, a null
                        // property value throws at this point.
                        var properties = typeof (ExtraStringInfo).GetProperties();
                        foreach (var property in properties)
                            headString = headString.Replace("'global_" + property.Name + "'",
                                property.GetValue(this.ChannelToUpdate.Globals, null).ToString());
                        // Placeholders prefixed with mdb_ are replaced only when a database match
                        // exists; otherwise they stay in the text as written.
                        if (hasMdb)
                        {
                            headString = headString.Replace("'mdb_variable_element'", LocalDbRebuilder.currentMatch.Mdb.variable_element);
                            // Same reflection scheme over the IEpisodeInfo<string> properties,
                            // with values read from the current match's Mdb object.
                            properties = typeof (IEpisodeInfo<string>).GetProperties();
                            foreach (var mdbProperty in properties)
                                headString = headString.Replace("'mdb_" + mdbProperty.Name + "'", mdbProperty.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString());
                        }
                        // Moves the positional cursor past the head string.
                        argIndex++;
                    }

                    // Turns the two-character sequences \n, \t, \r and \b into real control
                    // characters so markers can match line breaks and tabs. headString was copied
                    // before this loop, so the loop does not touch it. The writes go into the
                    // caller's array.
                    for (var i = 0; i < scrubStrings.Length; i++)
                    {
                        if (scrubStrings[i].Contains("\\"))
                        {
                            scrubStrings[i] = scrubStrings[i].Replace("\\n", "\n");
                            scrubStrings[i] = scrubStrings[i].Replace("\\t", "\t");
                            scrubStrings[i] = scrubStrings[i].Replace("\\r", "\r");
                            scrubStrings[i] = scrubStrings[i].Replace("\\b", "\b");
                        }
                    }
                    if (scrubStrings.Length > 0)
                    {
                        // The type entry gets the same placeholder substitution, so arguments such
                        // as include or separator values can depend on the channel or on the
                        // match.
                        typeArgs = scrubStrings[0];
                        typeArgs = typeArgs.Replace("'index_variable_element'", this.ChannelToUpdate.VariableElement);
                        var properties = typeof (ExtraStringInfo).GetProperties();
                        foreach (var property in properties)
                            typeArgs = typeArgs.Replace("'global_" + property.Name + "'",
                                property.GetValue(this.ChannelToUpdate.Globals, null).ToString());
                        if (hasMdb)
                        {
                            typeArgs = typeArgs.Replace("'mdb_variable_element'", LocalDbRebuilder.currentMatch.Mdb.variable_element);
                            properties = typeof (IEpisodeInfo<string>).GetProperties();
                            foreach (var mdbProperty in properties)
                                typeArgs = typeArgs.Replace("'mdb_" + mdbProperty.Name + "'", mdbProperty.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString());
                        }
                    }
                    // blockStart sits at index 1, or at index 2 for url. When the array ends
                    // before it, it stays null.
                    if (scrubStrings.Length > argIndex + 1)
                    {
                        blockStart = scrubStrings[argIndex + 1];
                        blockStart = blockStart.Replace("'index_variable_element'", this.ChannelToUpdate.VariableElement);
                        var properties = typeof (ExtraStringInfo).GetProperties();
                        foreach (var property in properties)
                            blockStart = blockStart.Replace("'global_" + property.Name + "'",
                                property.GetValue(this.ChannelToUpdate.Globals, null).ToString());
                        if (hasMdb)
                        {
                            blockStart = blockStart.Replace("'mdb_variable_element'", LocalDbRebuilder.currentMatch.Mdb.variable_element);
                            properties = typeof (IEpisodeInfo<string>).GetProperties();
                            foreach (var mdbProperty in properties)
                                blockStart = blockStart.Replace("'mdb_" + mdbProperty.Name + "'", mdbProperty.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString());
                        }
                        argIndex++;
                    }
                    else blockStart = null;
                    // elementStart is the next slot after blockStart. It is null when the array is
                    // too short.
                    if (scrubStrings.Length > argIndex + 1)
                    {
                        elementStart = scrubStrings[argIndex + 1];
                        elementStart = elementStart.Replace("'index_variable_element'", this.ChannelToUpdate.VariableElement);
                        var properties = typeof (ExtraStringInfo).GetProperties();
                        foreach (var property in properties)
                            elementStart = elementStart.Replace("'global_" + property.Name + "'",
                                property.GetValue(this.ChannelToUpdate.Globals, null).ToString());
                        if (hasMdb)
                        {
                            elementStart = elementStart.Replace("'mdb_variable_element'", LocalDbRebuilder.currentMatch.Mdb.variable_element);
                            properties = typeof (IEpisodeInfo<string>).GetProperties();
                            foreach (var mdbProperty in properties)
                                elementStart = elementStart.Replace("'mdb_" + mdbProperty.Name + "'", mdbProperty.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString());
                        }
                        argIndex++;
                    }
                    else elementStart = null;
                    // elementEnd is the next slot after elementStart, with the same rule for a
                    // short array.
                    if (scrubStrings.Length > argIndex + 1)
                    {
                        elementEnd = scrubStrings[argIndex + 1];
                        elementEnd = elementEnd.Replace("'index_variable_element'", this.ChannelToUpdate.VariableElement);
                        var properties = typeof (ExtraStringInfo).GetProperties();
                        foreach (var property in properties)
                            elementEnd = elementEnd.Replace("'global_" + property.Name + "'",
                                property.GetValue(this.ChannelToUpdate.Globals, null).ToString());
                        if (hasMdb)
                        {
                            elementEnd = elementEnd.Replace("'mdb_variable_element'", LocalDbRebuilder.currentMatch.Mdb.variable_element);
                            properties = typeof (IEpisodeInfo<string>).GetProperties();
                            foreach (var mdbProperty in properties)
                                elementEnd = elementEnd.Replace("'mdb_" + mdbProperty.Name + "'", mdbProperty.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString());
                        }
                        argIndex++;
                    }
                    else elementEnd = null;
                    // blockEnd is the last positional marker. Any entries after it are ignored.
                    if (scrubStrings.Length > argIndex + 1)
                    {
                        blockEnd = scrubStrings[argIndex + 1];
                        blockEnd = blockEnd.Replace("'index_variable_element'", this.ChannelToUpdate.VariableElement);
                        var properties = typeof (ExtraStringInfo).GetProperties();
                        foreach (var property in properties)
                            blockEnd = blockEnd.Replace("'global_" + property.Name + "'",
                                property.GetValue(this.ChannelToUpdate.Globals, null).ToString());
                        if (hasMdb)
                        {
                            blockEnd = blockEnd.Replace("'mdb_variable_element'", LocalDbRebuilder.currentMatch.Mdb.variable_element);
                            properties = typeof (IEpisodeInfo<string>).GetProperties();
                            foreach (var mdbProperty in properties)
                                blockEnd = blockEnd.Replace("'mdb_" + mdbProperty.Name + "'", mdbProperty.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString());
                        }
                        argIndex++;
                    }
                    else blockEnd = null;
                    // && binds tighter than ||, so this branch runs when the type entry names
                    // debug, or when debugging is already on and output is not silent.
                    if (typeArgs.Contains("debug") || this.debugEnabled && this.Silent == false)
                    {
                        if (isTopLevel)
                        {
                            this.debugEnabled = true;
                            if (typeArgs.Contains("debug."))
                            {
                                // The index sits between "debug." and the next ")":
                                // "multi(debug.3)" splits into "multi(", "3" and "", giving 3.
                                var debugIndex = Convert.ToInt32(Utils.ConvertToDouble(typeArgs.Split(new[] {"debug.", ")"},
                                    StringSplitOptions.None)[1]));
                                // In index-scrub mode, a debug request that names a different
                                // index than DebugIndex switches debugging off again for this
                                // call.
                                if (this.IndexScrub && debugIndex != this.DebugIndex) this.debugEnabled = false;
                            }
                            if (this.debugEnabled)
                            {
                                Log.LogLine(Log.Lvl.Info0, "Debugging information SiteIni");
                                Log.LogLine(Log.Lvl.Info0, "Element:  " + this.ElementName.ToUpper());
                            }
                        }
                        else Log.LogLine(Log.Lvl.Info0, "Start Scrub inside string composer");

                        if (this.debugEnabled) Log.LogLine(Log.Lvl.Info0, "html source written to : " + this.htmlSourcePath);
                        // This runs whenever the branch was entered, even after debugging was
                        // switched off above. The old file is deleted first, so opening in append
                        // mode still writes only the current source, encoded with
                        // fileEncodings[0].
                        if (this.htmlSourcePath != null)
                        {
                            File.Delete(this.htmlSourcePath);
                            using (var writer = new StreamWriter(this.htmlSourcePath, true, fileEncodings[0]))
                            {
                                writer.Write(source);
                            }
                        }
                        if (this.debugEnabled)
                        {
                            Log.LogLine(Log.Lvl.Info0, "scrub strings:");
                            Log.LogLine(Log.Lvl.Info0, "     type & arguments : " + typeArgs);
                            if (headString != "") Log.LogLine(Log.Lvl.Info0, "     headstring       : " + headString);
                            if (blockStart != null) Log.LogLine(Log.Lvl.Info0, "     blockstart   (bs): " + blockStart);
                            if (elementStart != null) Log.LogLine(Log.Lvl.Info0, "     elementstart (es): " + elementStart);
                            if (elementEnd != null) Log.LogLine(Log.Lvl.Info0, "     elementend   (ee): " + elementEnd);
                            if (blockEnd != null) Log.LogLine(Log.Lvl.Info0, "     blockend     (be): " + blockEnd);
                        }
                    }
                    // Splitting on blockStart leaves the text before the first match at index 0 as
                    // a header. Real blocks therefore start at index 1, and at index 0 only when
                    // blockStart is empty.
                    separators[0] = blockStart;
                    var blocks = source.Split(separators, splitOptions);
                    var firstBlock = 1;
                    if (blockStart == "") firstBlock = 0;
                    for (var blockIndex = firstBlock; blockIndex < blocks.Length; blockIndex++)
                    {
                        if (blockEnd != null)
                        {
                            separators[0] = blockEnd;
                            // Each block is cut at its first blockEnd and the marker is added
                            // back. For example, "a</div>b" with blockEnd "</div>" becomes
                            // "a</div>". The header block is skipped when firstBlock is 1.
                            blocks[blockIndex] = blocks[blockIndex].Split(separators, splitOptions)[0] + blockEnd;
                        }
                    }
                    // SelectLinesByBlock gets the type arguments and the first real index, and its
                    // return value replaces the block array.
                    blocks = this.SelectLinesByBlock(blocks, typeArgs, firstBlock);

                    // Keeps only blocks that contain elementStart, plus index 0, which is always
                    // copied as the header. The scan starts at 1 even when firstBlock is 0, so
                    // block 0 is never checked.
                    if (elementStart != null && elementStart != "")
                    {
                        // Two passes over the blocks: the first counts the matches to size the
                        // array, and the second fills it in the same order.
                        var blockCount = 1;
                        for (var i = 1; i < blocks.Length; i++)
                            if (blocks[i].Contains(elementStart)) blockCount++;
                        selectedBlocks = new string[blockCount];
                        blockCount = 1;
                        selectedBlocks[0] = blocks[0];
                        for (var i = 1; i < blocks.Length; i++)
                        {
                            if (blocks[i].Contains(elementStart))
                            {
                                selectedBlocks[blockCount] = blocks[i];
                                blockCount++;
                            }
                        }
                    }
                    else
                    {
                        selectedBlocks = blocks;
                    }

                    // header is element 0
                    if (selectedBlocks.Length > firstBlock)
                    {
                        // One slot per real block. The slots start as null, and the string
                        // concatenation below treats null as empty.
                        elements = new string[selectedBlocks.Length - firstBlock];

                        #region blocks to elements

                        // A null elementStart also passes this test, because only the empty string
                        // is excluded.
                        if (elementStart != "")
                        {
                            separators[0] = elementStart;
                            for (var blockIndex = firstBlock; blockIndex < selectedBlocks.Length; blockIndex++)
                            {
                                // Any exception while cutting a block is swallowed, and that
                                // block's slot keeps whatever had been built, which is null if
                                // nothing was appended.
                                try
                                {
                                    var parts = selectedBlocks[blockIndex].Split(separators, splitOptions);
                                    // Example with es "<li>" and ee "</li>":
                                    // "x<li>a</li><li>b</li>" splits into "x", "a</li>" and
                                    // "b</li>". The leading piece is dropped and the result is
                                    // "a</li>|b</li>".
                                    for (var partIndex = 1; partIndex < parts.Length; partIndex++)
                                    {
                                        if (parts[partIndex].Contains(elementEnd))
                                            elements[blockIndex - firstBlock] = elements[blockIndex - firstBlock] + "|" + parts[partIndex];
                                        else
                                        {
                                            // A piece without elementEnd is not a complete
                                            // element. It is appended with elementStart restored
                                            // after it and with no '|' before it, so it joins the
                                            // text that follows.
                                            elements[blockIndex - firstBlock] = elements[blockIndex - firstBlock] + parts[partIndex] + elementStart;
                                        }
                                    }
                                    // The first complete element was appended as "|" plus the part
                                    // to an empty slot, so this removes that leading bar.
                                    if (elements[blockIndex - firstBlock].StartsWith("|")) elements[blockIndex - firstBlock] = elements[blockIndex - firstBlock].Substring(1);
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            // With an empty elementStart each selected block is one element, with
                            // the header left out.
                            for (var i = firstBlock; i < selectedBlocks.Length; i++)
                            {
                                elements[i - firstBlock] = selectedBlocks[i];
                            }
                        }

                        #endregion

                        // The logged block count subtracts one because index 0 is treated as the
                        // header.
                        if (this.debugEnabled && this.Silent == false)
                        {
                            Log.LogLine(Log.Lvl.Info0, "");
                            Log.LogLine(Log.Lvl.Info0, "Separated html block(s), number of blocks = " + (selectedBlocks.Length - 1));
                            for (var i = 1; i < selectedBlocks.Length; i++)
                            {
                                Log.LogLine(Log.Lvl.Info0, "----------begin--block----------");
                                Log.LogLine(Log.Lvl.Info0, selectedBlocks[i]);
                                Log.LogLine(Log.Lvl.Info0, "----------end----block----------");
                            }
                            Log.LogLine(Log.Lvl.Info0, "");
                            Log.LogLine(Log.Lvl.Info0, "Separated Element(s) (es) applied");
                            for (var i = 0; i < elements.Length; i++)
                            {
                                Log.LogLine(Log.Lvl.Info0, "----------begin--element----------");
                                Log.LogLine(Log.Lvl.Info0, elements[i]);
                                Log.LogLine(Log.Lvl.Info0, "----------end----element----------");
                            }
                        }


                        # region elementsettings

                        // From here on the shared separators array holds elementEnd, which the
                        // trimming steps use to cut each item.
                        separators[0] = elementEnd;
                        var firstElement = "";
                        var splitter = new string[1];
                        var hasMax = false;
                        // Used when no max= argument is given or its value does not parse.
                        var maxCount = 1000;
                        // Example: "multi(max=5 debug)" takes the text after "max=", which is "5
                        // debug)". Removing ")" and splitting on spaces leaves "5".
                        if (typeArgs.Contains("max="))
                        {
                            hasMax = true;
                            splitter[0] = "max=";
                            if (
                                int.TryParse(
                                    typeArgs.Split(splitter, StringSplitOptions.None)[1].Replace(")", "").Split(' ')[0],
                                    out var parsedMax))
                            {
                                maxCount = parsedMax;
                            }
                            else
                            {
                                maxCount = 1000;
                            }
                            if (this.debugEnabled && this.Silent == false)
                            {
                                Log.LogLine(Log.Lvl.Info0, "");
                                Log.LogLine(Log.Lvl.Info0, "Argument -max- , value = " + maxCount);
                            }
                        }

                        #endregion

                        #region single elements

                        // If the first slot is null, for instance after an exception while
                        // cutting, all element processing is skipped and the result stays empty.
                        if (elements[0] != null)
                        {
                            // apply include & exclude

                            for (var blockIndex = 0; blockIndex < elements.Length; blockIndex++)
                            {
                                // Works on one block at a time: the slot is cleared and rebuilt
                                // from its '|'-split items.
                                var items = elements[blockIndex].Split('|');
                                elements[blockIndex] = "";
                                if (this.debugEnabled && this.Silent == false)
                                {
                                    // logItems is the same array as items, so the trimming done
                                    // for the log also changes the items that are filtered below.
                                    var logItems = items;
                                    Log.LogLine(Log.Lvl.Info0, "");
                                    Log.LogLine(Log.Lvl.Info0,
                                        "Separated Element(s) (es) and (ee) applied of block " + blockIndex);
                                    for (var j = 0; j < items.Length; j++)
                                    {
                                        try
                                        {
                                            logItems[j] = items[j].Split(separators, splitOptions)[0].Replace(elementEnd, "").Trim();
                                        }
                                        catch
                                        {
                                        }
                                        Log.LogLine(Log.Lvl.Info0, "----------begin--element----------");
                                        Log.LogLine(Log.Lvl.Info0, logItems[j]);
                                        Log.LogLine(Log.Lvl.Info0, "----------end----element----------");
                                    }
                                }

                                // The selection runs at least once and repeats while the selector
                                // reports Both. A repeat re-splits the block's filtered text, and
                                // firstPass tells the selector which pass it is.
                                var firstPass = true;
                                var repeat = false;
                                do
                                {
                                    if (repeat) items = elements[blockIndex].Split('|');
                                    // The selector gets the item count and the "es&ee" mode, and
                                    // it supplies the index window and the include or exclude
                                    // match list used below.
                                    var selector = new ElementSelector(typeArgs, items.Length, "es&ee", firstPass, this.Silent, this.debugEnabled);
                                    elements[blockIndex] = "";

                                    for (var itemIndex = selector.MinEl; itemIndex < selector.MaxEl; itemIndex++)
                                    {
                                        // Items must lie in [MinEl, MaxEl), at or above ExcBelow
                                        // and below ExcAbove. The item whose 1-based position
                                        // equals ExcAbs is skipped.
                                        if (itemIndex >= selector.ExcBelow && itemIndex < selector.ExcAbove && itemIndex != selector.ExcAbs - 1)
                                        {
                                            // strip end tag & trim element
                                            if (string.CompareOrdinal(elementEnd, "") != 0)
                                            {
                                                try
                                                {
                                                    // Cuts at the first elementEnd and trims, so " a
                                                    // </li>" becomes "a". An exception here is ignored
                                                    // and the item is left as it was.
                                                    items[itemIndex] = items[itemIndex].Split(separators, splitOptions)[0].Replace(elementEnd, "").Trim();
                                                }
                                                catch
                                                {
                                                }
                                            }
                                            var keep = true;
                                            // Exclusion drops an item that matches any entry of
                                            // the list.
                                            if (selector.Exclude && selector.ToMatchArray != null)
                                            {
                                                foreach (var match in selector.ToMatchArray)
                                                    if (Utils.Match(items[itemIndex], match, "contains")) keep = false;
                                            }
                                            // Inclusion runs after exclusion and resets keep, so
                                            // when both flags are set only the include test
                                            // decides.
                                            if (selector.Include && selector.ToMatchArray != null)
                                            {
                                                keep = false;
                                                foreach (var match in selector.ToMatchArray)
                                                    if (Utils.Match(items[itemIndex], match, "contains")) keep = true;
                                            }
                                            if (keep)
                                            {
                                                if (elements[blockIndex] == "")
                                                {
                                                    elements[blockIndex] = items[itemIndex];
                                                    // firstElement records the first kept item of block
                                                    // 0 for single output. A repeated pass can overwrite
                                                    // it.
                                                    if (blockIndex == 0) firstElement = items[itemIndex];
                                                }
                                                else elements[blockIndex] = elements[blockIndex] + "|" + items[itemIndex];
                                            }
                                        }
                                    }
                                    // Unless another pass follows, the current block's text gets a
                                    // leading '|' so blocks stay separated when joined. For
                                    // example, "a|b" and "c" become "|a|b" and "|c", and multi
                                    // output joins them to "a|b|c". Only the current slot is
                                    // touched, so later slots that are still unprocessed are never
                                    // read here.
                                    var position = 0;
                                    foreach (var element in elements)
                                    {
                                        if (!selector.Both && position == blockIndex && !element.StartsWith("|")) elements[position] = "|" + element;
                                        position++;
                                    }

                                    if (this.debugEnabled && this.Silent == false)
                                    {
                                        if (selector.Include || selector.Exclude)
                                        {
                                            var logElements = elements[blockIndex].Split('|');
                                            Log.LogLine(Log.Lvl.Info0, "");
                                            Log.LogLine(Log.Lvl.Info0,
                                                "Separated Element(s) arguments include and exclude applied of block " +
                                                blockIndex);
                                            for (var k = 0; k < logElements.Length; k++)
                                            {
                                                Log.LogLine(Log.Lvl.Info0, "----------begin--element----------");
                                                Log.LogLine(Log.Lvl.Info0, logElements[k]);
                                                Log.LogLine(Log.Lvl.Info0, "----------end----element----------");
                                            }
                                        }
                                    }
                                    // Carries the selector's Both flag into the loop condition;
                                    // later passes run with firstPass false.
                                    repeat = selector.Both;
                                    firstPass = false;
                                } while (repeat);
                            }

                            if (elements.Length > 0)
                            {
                                // The output shape depends on the type. A type other than single,
                                // multi or url leaves the result empty.
                                switch (scrubType)
                                {
                                    case "single":
                                        result.Clear();
                                        // single keeps only the first kept item of the first block
                                        // and ignores all others.
                                        result.Append(firstElement);
                                        break;

                                    case "multi":
                                        // multi joins every block's text; the '|' prefixes added
                                        // above become the separators, and the leading one is
                                        // removed.
                                        foreach (var block in elements)
                                        {
                                            result.Append(block);
                                        }
                                        if (result.Length > 0 && result[0] == '|') result.Remove(0, 1);
                                        break;

                                    case "url":
                                        // url uses only block 0. Double quotes are removed and the
                                        // head string is put in front, so a block holding several
                                        // items keeps its inner '|' bars.
                                        if (elements[0] != "")
                                        {
                                            if (elements[0].StartsWith("|")) elements[0] = elements[0].Substring(1);
                                            result.Clear();
                                            result.Append(headString + elements[0].Replace("\"", ""));
                                        }
                                        break;
                                }

                                if (this.debugEnabled && this.Silent == false)
                                {
                                    Log.LogLine(Log.Lvl.Info0, "");
                                    Log.LogLine(Log.Lvl.Info0, "Elements , type " + scrubType + " applied");
                                    var logParts = result.ToString().Split('|');
                                    foreach (var part in logParts)
                                    {
                                        Log.LogLine(Log.Lvl.Info0, "----------begin--element----------");
                                        Log.LogLine(Log.Lvl.Info0, part);
                                        Log.LogLine(Log.Lvl.Info0, "----------end----element----------");
                                    }
                                }

                                // apply separators on elements  
                                if (typeArgs.Contains("separator=\""))
                                {
                                    // Example: separator=", "" - " include="x" gives the text
                                    // after the key. It is cut at its last quote, then before
                                    // "include" and at the quote before that, which leaves , "" -
                                    // as the separator text.
                                    splitter[0] = "separator=\"";
                                    var separatorText = typeArgs.Split(splitter, StringSplitOptions.None)[1];
                                    separatorText = separatorText.Substring(0, separatorText.LastIndexOf("\""));
                                    if (separatorText.Contains("include"))
                                    {
                                        separatorText = separatorText.Substring(0, separatorText.IndexOf("include"));
                                        separatorText = separatorText.Substring(0, separatorText.LastIndexOf("\""));
                                    }
                                    if (separatorText.Contains("exclude"))
                                    {
                                        separatorText = separatorText.Substring(0, separatorText.IndexOf("exclude"));
                                        separatorText = separatorText.Substring(0, separatorText.LastIndexOf("\""));
                                    }
                                    // Backslash escapes are swapped for placeholder tokens so that
                                    // the escaped characters survive the quote-based splitting
                                    // below.
                                    separatorText = separatorText.Replace("\\)", "!?curver!?");
                                    separatorText = separatorText.Replace("\\|", "!??!");
                                    separatorText = separatorText.Replace("\\{", "!?curll!?");
                                    separatorText = separatorText.Replace("\\\"", "!?double!?");
                                    separatorText = separatorText.Replace("\\\'", "!?single!?");
                                    var separatorList = new string[1];
                                    // Two adjacent quotes separate several separators: , "" -
                                    // yields ", " and " - ".
                                    if (separatorText.Contains("\"\""))
                                    {
                                        splitter[0] = "\"\"";
                                        separatorList = separatorText.Split(splitter, StringSplitOptions.None);
                                    }
                                    else if ((separatorText.Contains("\" \"")) && (String.CompareOrdinal(separatorText, "\" \"") != 0))
                                    {
                                        // A quote, a space and a quote also separate several
                                        // separators, unless that sequence is the whole text,
                                        // which makes it a single separator of its own.
                                        splitter[0] = "\" \"";
                                        separatorList = separatorText.Split(splitter, StringSplitOptions.None);
                                    }
                                    else
                                    {
                                        // Otherwise the whole text is one separator.
                                        separatorList[0] = separatorText;
                                    }
                                    foreach (var separator in separatorList)
                                    {
                                        // The tokens are turned back into ), {, " and ' before the
                                        // separator is used.
                                        var separatorValue = separator.Replace("!?curver!?", ")").Replace("!?curll!?", "{")
                                        .Replace("!?double!?", "\"").Replace("!?single!?", "'");
                                        // Every occurrence of each separator becomes '|', so the
                                        // separators split values further within the existing '|'
                                        // list.
                                        result.Replace(separatorValue, "|");
                                    }
                                    var separatedParts = result.ToString().Split('|');
                                    var firstSeparatorPass = true;
                                    var repeatSeparator = false;
                                    do
                                    {
                                        if (repeatSeparator)
                                        {
                                            separatedParts = result.ToString().Split('|');
                                        }
                                        // A second selector, in "separator" mode, filters the
                                        // re-split parts with the same window, include and exclude
                                        // rules and the same repeat loop as the element pass.
                                        var separatorSelector = new ElementSelector(typeArgs, separatedParts.Length, "separator", firstSeparatorPass, this.Silent, this.debugEnabled);
                                        result.Clear();
                                        for (var index = separatorSelector.MinEl; index < separatorSelector.MaxEl; index++)
                                        {
                                            if (index >= separatorSelector.ExcBelow && index < separatorSelector.ExcAbove &&
                                                index != separatorSelector.ExcAbs - 1)
                                            {
                                                var keepElement = true;
                                                if (separatorSelector.Exclude && separatorSelector.ToMatchArray != null)
                                                {
                                                    foreach (var match in separatorSelector.ToMatchArray)
                                                        if (Utils.Match(separatedParts[index], match, "contains")) keepElement = false;
                                                }
                                                if (separatorSelector.Include && separatorSelector.ToMatchArray != null)
                                                {
                                                    keepElement = false;
                                                    foreach (var match in separatorSelector.ToMatchArray)
                                                        if (Utils.Match(separatedParts[index], match, "contains")) keepElement = true;
                                                }
                                                if (keepElement)
                                                {
                                                    if (result.Length == 0) result.Append(separatedParts[index]);
                                                    else result.Append('|').Append(separatedParts[index]);
                                                }
                                            }
                                        }

                                        if (this.debugEnabled && this.Silent == false)
                                        {
                                            // For the log the tokens are restored, including the
                                            // escaped bar, so the separator appears as written.
                                            var shownSeparator = separatorText;
                                            shownSeparator = shownSeparator.Replace("!?curver!?", ")");
                                            shownSeparator = shownSeparator.Replace("!??!", "|");
                                            shownSeparator = shownSeparator.Replace("!?curll!?", "{");
                                            shownSeparator = shownSeparator.Replace("!?double!?", "\"");
                                            shownSeparator = shownSeparator.Replace("!?single!?", "\'");
                                            Log.LogLine(Log.Lvl.Info0, "");
                                            Log.LogLine(Log.Lvl.Info0,
                                                "Elements , separator = " + shownSeparator + " applied");
                                            var separatorLog = result.ToString().Split('|');
                                            foreach (var part in separatorLog)
                                            {
                                                Log.LogLine(Log.Lvl.Info0, "----------begin--element----------");
                                                Log.LogLine(Log.Lvl.Info0, part);
                                                Log.LogLine(Log.Lvl.Info0, "----------end----element----------");
                                            }
                                        }

                                        repeatSeparator = separatorSelector.Both;
                                        firstSeparatorPass = false;
                                    } while (repeatSeparator);
                                }
                            }

                            
                            // Keeps at most maxCount values. For example, max=2 on "a|b|c" gives
                            // "a|b", and a count above the number of values keeps them all. A zero
                            // or negative max leaves an empty result.
                            if (hasMax)
                            {
                                elements = result.ToString().Split('|');
                                if (elements.Length < maxCount) maxCount = elements.Length;
                                result.Clear();
                                for (var i = 0; i < maxCount; i++)
                                    if (result.Length == 0) result.Append(elements[i]);
                                    else result.Append('|').Append(elements[i]);
                                if (this.debugEnabled && this.Silent == false)
                                {
                                    Log.LogLine(Log.Lvl.Info0, "");
                                    Log.LogLine(Log.Lvl.Info0, "Elements , max = " + maxCount + "  applied");
                                    var maxLog = result.ToString().Split('|');
                                    foreach (var part in maxLog)
                                    {
                                        Log.LogLine(Log.Lvl.Info0, part);
                                    }
                                }
                            }
                        }

                        #endregion

                    }
                    else
                    {
                        // No real block was found, because none met the block marker or the
                        // elementStart filter; the result stays empty.
                        if (this.debugEnabled && this.Silent == false)
                        {
                            Log.LogLine(Log.Lvl.Info0, "");
                            Log.LogLine(Log.Lvl.Info0, "No Block with these separators");
                        }
                    }
                }
            }

            // Every path that skips processing returns the builder's initial empty text.
            return result.ToString();
        }

        /// <summary>
        /// Matches runs of one or more non-digit characters. It is compiled once and shared by all
        /// instances.
        /// </summary>
        private static readonly Regex NonDigitRegex = new Regex(@"\D+", RegexOptions.Compiled);

        /// <summary>
        /// Reads value as seconds since 1970-01-01 and accepts dates from 2000-01-01 00:00 up to
        /// 2100-12-31 00:00. For example, 946684800 gives 2000-01-01 00:00 and passes.
        /// </summary>
        internal static bool IsUnixSecondsInRange(long value)
        {
            // Large values are rejected here before AddSeconds is called, so they never reach a
            // date beyond DateTime's range.
            if (value > 4102444800L)
                return false;
            // These dates have unspecified kind and the comparison ignores kind, so the check is
            // against clock values. Times after midnight on the last day fail the upper bound.
            var min = new DateTime(2000, 1, 1);
            var max = new DateTime(2100, 12, 31);
            // Negative inputs land before 1970 and fail the lower bound.
            var date = new DateTime(1970, 1, 1).AddSeconds(value);
            return date >= min && date <= max;
        }

        /// <summary>
        /// Same check using UTC dates, except that the upper bound includes the whole last day up
        /// to 23:59:59.
        /// </summary>
        internal static bool IsUnixSecondsUtcInRange(long value)
        {
            // The cap keeps FromUnixTimeSeconds from receiving values above its accepted range.
            if (value > 4102444800)
                return false;
            var min = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var max = new DateTime(2100, 12, 31, 23, 59, 59, DateTimeKind.Utc);
            // FromUnixTimeSeconds counts from 1970-01-01 UTC, and UtcDateTime gives a UTC-kind
            // DateTime to compare.
            var date = DateTimeOffset.FromUnixTimeSeconds(value).UtcDateTime;
            return date >= min && date <= max;
        }

        /// <summary>
        /// Millisecond form of the UTC check. For example, 946684800000 gives 2000-01-01 00:00 UTC
        /// and passes.
        /// </summary>
        internal static bool IsUnixMillisecondsInRange(long value)
        {
            // The cap is the seconds cap times 1000, so both forms reject the same instant.
            if (value > 4102444800000)
                return false;
            var min = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var max = new DateTime(2100, 12, 31, 23, 59, 59, DateTimeKind.Utc);
            // FromUnixTimeMilliseconds counts milliseconds from 1970-01-01 UTC.
            var date = DateTimeOffset.FromUnixTimeMilliseconds(value).UtcDateTime;
            return date >= min && date <= max;
        }

        /// <summary>
        /// Reads value as DateTime ticks of 100 ns counted from 0001-01-01. For example,
        /// 630822816000000000 is 2000-01-01 and passes.
        /// </summary>
        internal static bool IsTicksInRange(long value)
        {
            var min = new DateTime(2000, 1, 1);
            var max = new DateTime(2100, 12, 31);
            // The constructor throws for a negative tick count or one above
            // DateTime.MaxValue.Ticks, since this method applies no cap first.
            var date = new DateTime(value);
            return date >= min && date <= max;
        }

        public partial class DateTimeParser
        {
            /// <summary>
            /// Holds the parser's day, its current start and stop times, its bounds, flags,
            /// counters and culture settings. The readonly fields can be set only in an initializer
            /// or constructor.
            /// </summary>
            private DateTime baseDay;
            private DateTime currentStart;
            private DateTime currentStop;
            private DateTime minDate;
            private DateTime maxDate;
            private bool crapFlag;
            private string label;
            private bool isUtc;
            private int count;
            private string logStartText;
            private bool isFlagged;
            private bool isChecked;
            private bool isHidden;
            private readonly DateTime originDate;
            private DateTime dateCursor;
            private DateTime dateLimit;
            private TimeSpan duration;
            private bool isPaused;
            private bool isLocked;
            private bool firstShowIsNone;
            private int firstDay;
            private int extraCount;
            private int dayOffset;
            private readonly bool forceDateFlag;
            private bool isDirty;
            private bool isReady;
            private readonly CultureInfo culture;
            private CultureInfo activeCulture;
            private readonly string formatText;
            private readonly string patternText;
            private readonly bool allowNull;
            private readonly bool debugStopFlag;
            /// <summary>
            /// Read-only view of baseDay.
            /// </summary>
            public DateTime Date => this.baseDay;
            /// <summary>
            /// Start and Stop pass straight through to their fields, so callers can read and
            /// overwrite the current start and stop times.
            /// </summary>
            public DateTime Start { get => this.currentStart; set => this.currentStart = value; }
            public DateTime Stop { get => this.currentStop; set => this.currentStop = value; }
        }
    }
}
