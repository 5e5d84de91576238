using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Net;
using WG.Common;
using WG.common.logger;
using System.Security.Cryptography;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace Xmltv
{
    partial class ElementProcessor
    {
        /// <summary>
        /// Falls back to the invariant culture when the cultureInfo field is unset, and the field
        /// stays set for later calls; the other case-dependent steps read that field.
        /// </summary>
        public string ApplyFilterChain(string input,string filter,string[] tags)
        {if(cultureInfo==null)
{cultureInfo=CultureInfo.InvariantCulture;}

        // An empty input skips all processing and is returned as it is.
        if(input!="")
{string[] parts=input.Split('|');

        for(int partIndex=0;partIndex<parts.Length;partIndex++)
{string part=parts[partIndex];

            // Recomputed for each part, so the switch to HTML decoding below affects only the part
            // that contained an entity.
            string operation=filter.ToLower();
        if(operation=="none")
{if(tags!=null)
{string cleanMode="";
            // Mode B means strip a prefix ("/=text") and/or a suffix ("text=/"). A is any other
            // pair, read as start and end markers. C is anything else, such as one plain tag or
            // three or more tags.
            if(tags.Length==1)
{if(tags[0].StartsWith("/=")||tags[0].EndsWith("=/"))
{cleanMode="B";
                }

            }

if(tags.Length==2 && tags[0].StartsWith("/=") && tags[1].EndsWith("=/"))
{cleanMode="B";}

            if(cleanMode!="B")
{if(tags.Length==2)
{cleanMode="A";}

else
{cleanMode="C";}
            }

switch(cleanMode)
{case"A":
while(part.IndexOf(tags[0])!=-1 && part.IndexOf(tags[0])<part.IndexOf(tags[1]))
{int start=part.IndexOf(tags[0]);
// For "x [ad] y" with tags "[" and "]": start 2, length 5+1-2=4, so "[ad]" is cut and "x  y"
// remains. Replace removes every copy of that span, not only the first.
int length=part.IndexOf(tags[1])+tags[1].Length-start;
part=part.Replace(part.Substring(start,length),"");
            }

break;

case"B":
foreach(string tag in tags)
{if(tag.StartsWith("/="))
{string prefix=tag.Substring(2,tag.Length-2);
                // Each prefix and suffix is stripped at most once, so "/=Re: " turns "Re: Re: hi"
                // into "Re: hi".
                if(part.StartsWith(prefix))
{part=part.Substring(prefix.Length,part.Length-prefix.Length);
                    }

                }

if(tag.EndsWith("=/"))
{string suffix=tag.Substring(0,tag.Length-2);
                if(part.EndsWith(suffix))
{part=part.Substring(0,part.Length-suffix.Length);
                    }

                }
            }

break;

case"C":
if(debugEnabled)
{string joinedTags="\""+string.Join("\"\"",tags)+"\"";
// Tag sets that fit neither mode are logged when debugging is on and otherwise leave the part
// untouched.
Log.LogLine(Log.Lvl.TRACE,"Irregular cleanup(tags="+joinedTags+") --  ignored!!",true,Log.OutputType.FILE_ERRORONLY);
            }

break;
            }

            }

else
{if(part.Contains('\n'))
part=part.Replace("\n"," ");

                if(part.Contains('\t'))
part=part.Replace("\t"," ");

                if(part.Contains('\r'))
part=part.Replace("\r","");

                if(part!="")
{char lastChar=part.ToCharArray()[part.ToCharArray().Length-1];
// Only one trailing mark goes, and a closing parenthesis is kept, so "Film (2)." becomes "Film
// (2)" but "Wow!!" becomes "Wow!".
if(lastChar!=')' && char.IsPunctuation(lastChar))
{part=part.Remove(part.Length-1);
                    }

                }

string[] tagPieces=part.Split('<');
                if(tagPieces.Length>1)
{foreach(string tagPiece in tagPieces)
{string markup="";
                        int closeIndex=tagPiece.IndexOf(">");
                        if(closeIndex==-1)
{closeIndex=tagPiece.IndexOf("<");
}

                        if(closeIndex!=-1)
{markup="<"+tagPiece.Substring(0,closeIndex+1);
                            // Only tags shorter than 15 characters are removed, such as "<b>" or
                            // "</i>", and every copy of each one goes.
                            if(markup.Length<15)
{part=part.Replace(markup,"");
                                }

                            }
                       }
                }
            }

part=part.Trim();
            // Repeated replacement is needed because one pass turns four spaces into two.
            if(part.Contains("  "))
{do
{part=part.Replace("  "," ");
                    }

while(part.Contains("  "));
            }

if(part.Contains("\\u") && !operation.Contains("uni"))
{part=part.Replace('\u0085'.ToString(),"...");
                part=part.Replace("\\u0085","...");
                string unescaped="";
                char[] escapedChars=part.ToCharArray();
                for(int i=0;i<part.Length;i++)
{char current=escapedChars[i];
                    // The bound makes sure six characters (backslash, u and four hex digits) are
                    // left before a substring is taken.
                    if(current=='\\' && i<part.Length-5)
{string candidate=part.Substring(i,6);
                        int code;
                        if(candidate.Substring(1,1).ToLower(cultureInfo)=="u" && int.TryParse(candidate.Substring(2),NumberStyles.HexNumber,CultureInfo.CurrentCulture,out code))
{unescaped+=(char)code;
                            i+=5;
                        }

else
{unescaped+=current;
                        }

                    }

else
{unescaped+=current;
                    }
                }

part=unescaped;
                // Literal two-character escapes for newline and tab become spaces, and carriage
                // returns are dropped.
                part=part.Replace("\\n"," ").Replace("\\t"," ").Replace("\\r","");
            }

// Matches entities with exactly four word characters, such as "&quot;" or "&nbsp;". "&amp;" has
// only three and does not trigger decoding.
if(Regex.Match(part,@"&\w{4};").Success)
{operation="htmldecodespecialchar";
            }
        }

string options="";
        // "base64decode,dec" gives operation "base64decode" and options "dec". Anything after a
        // second comma is ignored.
        if(operation.Contains(","))
{options=operation.Split(',')[1].ToLower();
            operation=operation.Split(',')[0];
        }

switch(operation)
{case"lower":
part=part.ToLower(cultureInfo);
break;

case"upper":
part=part.ToUpper(cultureInfo);
break;

case"regex":
part=Regex.Escape(parts[partIndex]);
            part=part.Replace("\"","\\\"").Replace("}","\\}").Replace("]","\\]");
            break;

        case "urlencode":
            part=WebUtility.UrlEncode(part);
            break;

        case "urldecode":
            part=WebUtility.UrlDecode(part);
            break;

        case "uniencode":
            part=WG.Common.Utils.Unidecode(part,CultureInfo.CurrentCulture);
            string encoded="";
            char[] characters=part.ToCharArray();
            for(int i=0;i<part.Length;i++)
{int charCode=characters[i];
              string hex=string.Format("{0:X}",charCode);
              switch(hex.Length)
              {case 3:
                          hex="0"+hex;
                          break;
                      case 2:
                          hex="00"+hex;
                          break;
                      case 1:
                          hex="000"+hex;
                          break;
              }
              encoded+="\\u"+hex;
            }
            part=encoded;
            break;

        case "unidecode":
            part=WG.Common.Utils.Unidecode(part,CultureInfo.CurrentCulture);
            break;

        case "md5encode":
            using(MD5 md5=MD5.Create())
{byte[] md5Input=System.Text.Encoding.UTF8.GetBytes(part);

                // Yields 32 uppercase hex digits of the MD5 hash of the part's UTF-8 bytes.
                part=System.BitConverter.ToString(md5.ComputeHash(md5Input)).Replace("-","");
            }

break;

case"htmlencodespecialchar":
part=WebUtility.HtmlEncode(part);
            break;

        case "htmldecodespecialchar":
            part=WebUtility.HtmlDecode(part);
            break;

        case "jsondecode":
            string jsonText=WG.Common.Utils.Unidecode(part,CultureInfo.CurrentCulture);
            jsonText=jsonText.Replace("\\\"","\"").Replace("\\\\","\\").Replace("\\/","/").Replace("\\\b","\b").Replace("\\\f","\f").Replace("\\\n","\n").Replace("\\\r","\r").Replace("\\\t","\t");
            part=jsonText;
            break;

        case "jsonencode":
            // Leaves the part unchanged.
            break;

        case "sha256encode":
            using(SHA256 sha256=SHA256.Create())
{byte[] shaInput=Encoding.UTF8.GetBytes(part);
                byte[] hash=sha256.ComputeHash(shaInput);
                StringBuilder hexBuilder=new StringBuilder();
              foreach(byte hashByte in hash)
{hexBuilder.AppendFormat("{0:X2}",hashByte);                }

// Yields 64 uppercase hex digits.
part=hexBuilder.ToString();
            }

break;

case"base64encode":
part=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(part));
            break;

        case "base64decode":
            // Invalid Base64 makes Convert throw a FormatException, which this method does not
            // catch.
            byte[] decodedBytes=Convert.FromBase64String(part);string byteList="";bool all=false;

            if(!options.Contains("dec"))
{part=System.Text.Encoding.UTF8.GetString(decodedBytes);
                // Decoded '|' characters are swapped for "!??!" so they are not taken for part
                // separators in the joined result.
                part=part.Replace("|","!??!");
all=true;
                }

else
{foreach(byte decodedByte in decodedBytes)
{byteList+="|"+Convert.ToInt32(decodedByte).ToString();
                    }

// With the "dec" option the bytes are listed as decimals, so "AQI=" gives "1|2".
part=byteList.Trim('|');
            }

break;

case"sentence":
part=part.Trim();
            char[] sentenceChars=part.ToCharArray();
            string[] sentenceBreaks=new string[]{". ",".",":",";","! ","? ","( ","(",") ","[ ","[","] ","{ ","{","{ ","\""};
            string mask="##";
            bool hasLower=false;
            bool hasUpper=false;
            for(int i=0;!(hasLower && hasUpper) && i<sentenceChars.Length;i++)
{if(!hasLower)
hasLower=char.IsLower(sentenceChars[i]);

                if(!hasUpper)
hasUpper=char.IsUpper(sentenceChars[i]);
            }

// Text that already mixes upper and lower case is left as it is, apart from trimming.
if(hasLower && hasUpper)
break;

if(!hasLower)
part=part.ToLower(cultureInfo);

sentenceChars=part.ToCharArray();
            foreach(string sentenceBreak in sentenceBreaks)
{int position=0;
                do
{position=part.IndexOf(sentenceBreak);
                    if(position!=-1)
{part=part.Remove(position,sentenceBreak.Length);
                        // Masking with '#' keeps the length the same, so positions in part still
                        // match sentenceChars, and IndexOf moves on to the next occurrence. The
                        // two-character mask covers the longest break string.
                        part=part.Insert(position,mask.Substring(0,sentenceBreak.Length));
                        if(position+sentenceBreak.Length<part.Length)
{char upperChar=part.Substring(position+sentenceBreak.Length,1).ToUpper(cultureInfo).ToCharArray()[0];
                            // "hello. world" finds ". " at 5, so index 7 becomes 'W'. The later
                            // "." entry no longer matches because that spot is masked.
                            sentenceChars[position+sentenceBreak.Length]=upperChar;
                        }

                    }

}

while(position!=-1);
            }

part="";
            if(sentenceChars.Length==0)
break;
sentenceChars[0]=sentenceChars[0].ToString().ToUpper(cultureInfo).ToCharArray()[0];
          foreach(char sentenceChar in sentenceChars)
{part+=sentenceChar;
            }

break;

case"name":
string[] titles=new string[]{"ir","dr","ds"};
            string[] prefixes=new string[]{"o'","mc"};
            string[] suffixes=new string[]{"jr","sr"};
            string[] separators=new string[]{" ","-","_"};
            // Spaces, hyphens and underscores are all replaced by single spaces when the words are
            // rejoined.
            string[] words=part.Split(separators,StringSplitOptions.RemoveEmptyEntries);
            part="";
            for(int i=0;i<words.Length;i++)
{bool handled=false;
              string word=words[i].ToLower(cultureInfo);
              foreach(string prefix in prefixes)
{Match prefixMatch=Regex.Match(word,"^("+prefix+"\\w)");
                        if(prefixMatch.Success)
{string prefixText=prefixMatch.Groups[1].Value;
                            // Capitalises the first letter and the letter after the prefix:
                            // "mcdonald" gives "McD", so "McDonald", and "o'brien" gives
                            // "O'Brien".
                            prefixText=prefixText.Substring(0,1).ToUpper(cultureInfo)+prefixText.Substring(1,prefixText.Length-2)+prefixText.Substring(prefixText.Length-1,1).ToUpper(cultureInfo);
                            word=word.Remove(prefixMatch.Groups[1].Index,prefixMatch.Groups[1].Length).Insert(prefixMatch.Groups[1].Index,prefixText);
                            part=(part+" "+word).Trim();
                            handled=true;
                            break;
                        }

                    }

if(!handled)
part=(part+" "+word.Substring(0,1).ToUpper(cultureInfo)+word.Substring(1)).Trim();
            }

foreach(string suffix in suffixes)
{MatchCollection suffixMatches=Regex.Matches(part,"(\\s*\\,?\\s*\\b"+suffix+"\\b[\\. ]*)",RegexOptions.IgnoreCase);
                // Matches are replaced from last to first so earlier match indices stay valid.
                // "Smith jr" becomes "Smith, Jr. ", and the trailing space is not trimmed.
                for(int i=suffixMatches.Count-1;i>=0;i--)
{Group suffixGroup=suffixMatches[i].Groups[1];
                    string suffixText=", "+suffix.Substring(0,1).ToUpper(cultureInfo)+suffix.Substring(1)+". ";
                    part=part.Remove(suffixGroup.Index,suffixGroup.Value.Length).Insert(suffixGroup.Index,suffixText);
                }

}

foreach(string title in titles)
{MatchCollection titleMatches=Regex.Matches(part,"(\\s*\\b"+title+"\\b\\s*\\.?\\s*)",RegexOptions.IgnoreCase);
                for(int i=titleMatches.Count-1;i>=0;i--)
{Group titleGroup=titleMatches[i].Groups[1];
                    // Titles ir, dr and ds get a capital and a period, so "dr who" gives " Dr.
                    // Who", again untrimmed.
                    string titleText=" "+title.Substring(0,1).ToUpper(cultureInfo)+title.Substring(1)+". ";
                    part=part.Remove(titleGroup.Index,titleGroup.Value.Length).Insert(titleGroup.Index,titleText);
                }

}

break;

case"roman2arabicnumeral":
char[] delimiters=new char[]{' ',',','.'};
            List<string> tokens=part.Split(delimiters).ToList<string>();
            int tokenPosition=0;
for(int k=0;k<tokens.Count;k++)
{string bracket=ApplyOperation(tokens[k],@"(?:I|V|X|L|C|D|M)(\W)(?:I|V|X|L|C|D|M)","",CaptureGroup.First,CaseMode.Ignore,false,"|");
                if(bracket!="")
{char openChar=bracket.ToCharArray()[0];
                    string[] pieces=tokens[k].Split(bracket.ToCharArray());
                    string closeMatch=ApplyOperation(pieces[1],@"(?:I|V|X|L|C|D|M)(\W)\z","",CaptureGroup.First,CaseMode.Ignore,false,"|");
                    char closeChar=closeMatch!="" ? closeMatch.ToCharArray()[0] : '\0';
                    if(openChar=='(' && closeChar==')' || (openChar=='[' && closeChar==']' || openChar=='{' && closeChar=='}'))
pieces[1]=pieces[1].TrimEnd(closeChar);

                    List<string> pieceList=pieces.ToList<string>();
                    tokens.RemoveAt(k);
                    tokens.InsertRange(k,pieceList);
                    k++;
                }

}

for(int q=0;q<tokens.Count;q++)
{string token=tokens[q];
                tokenPosition=part.IndexOf(token,tokenPosition);
                // A token counts as a numeral only if it fully matches the standard Roman numeral
                // pattern. Empty tokens give a total of 0 and are skipped.
                if(ApplyOperation(token,@"^(M{0,4})(CM|CD|D?C{0,3})(XC|XL|L?X{0,3})(IX|IV|V?I{0,3})$","",CaptureGroup.First,CaseMode.Ignore,false,"|").Replace("|","")==token)
{
                    char[] romanChars=token.ToUpper().ToCharArray();
                    var romanValues=new Dictionary<char,short>{{'M',1000},{'D',500},{'C',100},{'L',50},{'X',10},{'V',5},{'I',1}};
                    int total=0;
                    for(int v=0;v<romanChars.Length;v++)
{if(!romanValues.ContainsKey(romanChars[v]))
total=0;

                        // A letter followed by a larger one is subtracted: "XIV" gives +10, then
                        // -1 because V follows I, then +5 for 14.
                        if(v==romanChars.Length-1)
total+=romanValues[romanChars[v]];
                        else if(romanValues[romanChars[v+1]]>romanValues[romanChars[v]])total-=romanValues[romanChars[v]];
                        else total+=romanValues[romanChars[v]];
                    }

if(total!=0)
{part=part.Substring(0,tokenPosition)+total.ToString()+part.Substring(tokenPosition+token.Length);
                        // Moves the search offset by the length change, so "Part IV" gives "Part
                        // 4" and the offset ends at 5-1+2=6.
                        tokenPosition+=total.ToString().Length-token.Length;}
                }

tokenPosition+=token.Length;
}

break;

case"gzunzip":
using(MemoryStream compressed=new MemoryStream(File.ReadAllBytes(part)))
{using(MemoryStream decompressed=new MemoryStream())
{using(GZipStream gzip=new GZipStream(compressed,CompressionMode.Decompress))
{gzip.CopyTo(decompressed);
                        }

part=Encoding.UTF8.GetString(decompressed.ToArray());
                    }

}

break;

                }

// Parts are joined back in their original order, and input is overwritten so it becomes the return
// value.
if(partIndex==0)
{input=part;
                }

else
{input+="|"+part;
                }

            }

        }

        return input;
        }
    }
}
