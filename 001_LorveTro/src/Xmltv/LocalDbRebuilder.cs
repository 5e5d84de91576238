/*
 * Maps XMLTV programme element names and their aliases to a canonical field name, an mdb- name and
 * a default attribute, and rewrites a programme XmlNode with new element values.
 * ApplyElementValues does most of the work. It splits packed value and attribute strings into
 * parallel arrays through SplitAndPadValues and CleanAttributeValues, deletes matching elements
 * when the values are empty, and otherwise creates elements in the shared xmltvDocument and places
 * each one in schema order with FindSchemaMatch and CompareElementOrder. MergeElementValues and
 * NormalizeEpisodeNum filter separator-joined system/value lists and convert episode numbers
 * between the onscreen and xmltv_ns forms. ApplyTextLimit shortens separator-joined text by
 * characters, words, sentences or element count, or runs it through a cleanup filter chain. The
 * methods share LocalDbRebuilder's static document, schema, validation handler and separator
 * fields.
 */
#define TRACE1
#define TRACE2
#define TRACE3

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using WG.common.xmltv;
using WG.Common;

namespace Xmltv {
	internal partial class LocalDbRebuilder {
		private partial class ElementRules {
			/// <summary>
			/// Resolves an element name or any of its aliases to three strings: the first entry of
			/// the matching class's SupportedAttributes() as the attribute, the canonical field
			/// name, and the mdb- prefixed name. An unknown name leaves all three empty, and
			/// definition is always null. For example, "desc" gives fieldName "description" and
			/// mdbName "mdb-description".
			/// </summary>
			private static void ResolveElementMapping(string elementName, out string attribute, out ElementDef definition, out string mdbName, out string fieldName) {
				definition = null;
				attribute = "";
				fieldName = "";
				mdbName = "";
				switch (elementName) {
					case "title":
					case "mdb-title": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							fieldName = "title";
							mdbName = "mdb-title";
							break;
						}
					case "sub-title":
					case "subtitle":
					case "mdb-subtitle": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							fieldName = "subtitle";
							mdbName = "mdb-subtitle";
							break;
						}
					case "mdb-desc":
					case "desc":
					case "description":
					case "mdb-description": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							fieldName = "description";
							mdbName = "mdb-description";
							break;
						}
					case "actor":
					case "mdb-actor": {
							attribute = Actor.SupportedAttributes()[0];
							fieldName = "actor";
							mdbName = "mdb-actor";
							break;
						}
					case "category":
					case "mdb-category": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							fieldName = "category";
							mdbName = "mdb-category";
							break;
						}
					case "rating":
					case "mdb-rating": {
							attribute = RatingGeneric.SupportedAttributes()[0];
							fieldName = "rating";
							mdbName = "mdb-rating";
							break;
						}
					case "episode-num":
					case "mdb-episode":
					case "episode":
					case "mdb-episodenum": {
							attribute = EpisodeNum.SupportedAttributes()[0];
							fieldName = "episode";
							mdbName = "mdb-episode";
							break;
						}
					case "showicon":
					case "mdb-showicon":
					case "programme/icon": {
							attribute = Icon.SupportedAttributes()[0];
							fieldName = "showicon";
							mdbName = "mdb-showicon";
							break;
						}
					case "mdb-country":
					case "country": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							fieldName = "country";
							mdbName = "mdb-country";
							break;
						}
					case "star-rating":
					case "starrating":
					case "mdb-starrating": {
							attribute = RatingGeneric.SupportedAttributes()[0];
							fieldName = "starrating";
							mdbName = "mdb-starrating";
							break;
						}
					// subtitles, premiere and previously-shown set no mdbName, so it stays empty
					// for them.
					case "subtitles": {
							attribute = Subtitles.SupportedAttributes()[0];
							fieldName = "suubtitles";
							break;
						}
					case "premiere": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							fieldName = "premiere";
							break;
						}
					case "previously-shown": {
							attribute = PreviouslyShown.SupportedAttributes()[0];
							fieldName = "previousshown";
							break;
						}
					case "review":
					case "mdb-review": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							fieldName = "review";
							mdbName = "mdb-review";
							break;
						}
					default: {
							break;
						}
				}
			}
			/// <summary>
			/// Returns the same attribute that ResolveElementMapping gives for the same names,
			/// without the field or mdb names. An unknown name returns an empty string.
			/// </summary>
			private static string GetElementAttribute(string elementName) {
				string attribute = "";
				switch (elementName) {
					case "title":
					case "mdb-title": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							break;
						}
					case "sub-title":
					case "subtitle":
					case "mdb-subtitle": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							break;
						}
					case "mdb-desc":
					case "desc":
					case "description":
					case "mdb-description": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							break;
						}
					case "actor":
					case "mdb-actor": {
							attribute = Actor.SupportedAttributes()[0];
							break;
						}
					case "category":
					case "mdb-category": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							break;
						}
					case "rating":
					case "mdb-rating": {
							attribute = RatingGeneric.SupportedAttributes()[0];
							break;
						}
					case "episode-num":
					case "mdb-episode":
					case "episode":
					case "mdb-episodenum": {
							attribute = EpisodeNum.SupportedAttributes()[0];
							break;
						}
					case "showicon":
					case "mdb-showicon":
					case "programme/icon": {
							attribute = Icon.SupportedAttributes()[0];
							break;
						}
					case "mdb-country":
					case "country": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							break;
						}
					case "star-rating":
					case "starrating":
					case "mdb-starrating": {
							attribute = RatingGeneric.SupportedAttributes()[0];
							break;
						}
					case "subtitles": {
							attribute = Subtitles.SupportedAttributes()[0];
							break;
						}
					case "premiere": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							break;
						}
					case "previously-shown": {
							attribute = PreviouslyShown.SupportedAttributes()[0];
							break;
						}
					case "review":
					case "mdb-review": {
							attribute = BaseXmltv_ElementWithLang.SupportedAttributes()[0];
							break;
						}
					default: {
							break;
						}
				}
				return attribute;
			}
			/// <summary>
			/// Returns true when matcher.IsTarget accepts none of the entries of systems split by
			/// currentSeparator, with an earlier rejection for the two episode-num formats.
			/// </summary>
			private static bool IsEpisodeSystemMatch(string elementName, string system, string systems) {
				ExactMatcher matcher = new ExactMatcher();
				matcher.target = system;
				// An empty system is looked up as "?", the same placeholder that
				// MergeElementValues and SimplifyRepeatedValue use.
				if (system == "") {
					matcher.target = "?";
				}
				bool isEpisodeSystem = (elementName == "episode-num" && (matcher.target == "onscreen" || matcher.target == "xmltv_ns"));
				List<string> systemList = systems.Split(currentSeparator, StringSplitOptions.None).ToList();
				// For episode-num with onscreen or xmltv_ns, the whole joined systems string must
				// equal the system. For example, systems "xmltv_ns" with system "onscreen" returns
				// false here.
				if (isEpisodeSystem && matcher.target != systems) {
					return (false);
				}
				return (!systemList.Any(matcher.IsTarget));
			}
			/// <summary>
			/// Walks the systems and values lists in parallel, both split by currentSeparator.
			/// Equal mode keeps entries whose system matches the target case-insensitively, and
			/// NotEqual mode keeps those that don't. An empty systems string leaves both outputs
			/// unchanged. values must split into at least as many parts as systems, because each
			/// system index reads valueList[i].
			/// </summary>
			private static void MergeElementValues(string elementName, string system, string systems, string values, out string mergedSystems, out string mergedValues, MatchMode mode = MatchMode.Equal) {
				mergedSystems = systems;
				mergedValues = values;
				string targetSystem = system;
				// Only Equal mode maps an empty system to "?". NotEqual compares against the empty
				// string itself.
				if (mode == MatchMode.Equal && system == "") {
					targetSystem = "?";
				}
				if (systems != "") {
					mergedSystems = "";
					mergedValues = "";
					List<string> systemList = systems.Split(currentSeparator, StringSplitOptions.None).ToList();
					List<string> valueList = values.Split(currentSeparator, StringSplitOptions.None).ToList();
					for (int i = 0; i < systemList.Count; i++) {
						string current = systemList[i].ToLower();
						// && binds tighter than ||, so this reads as (Equal and matching) or
						// (NotEqual and not matching).
						if (mode == MatchMode.Equal && current == targetSystem.ToLower() || mode == MatchMode.NotEqual && current != targetSystem.ToLower()) {
							mergedSystems = mergedSystems + systemList[i] + currentSeparator;
							if (valueList[i] != "") {
								string value = valueList[i];
								// A kept episode-num value is rewritten into the target system's
								// format.
								if (elementName == "episode-num") {
									NormalizeEpisodeNum(valueList[i], targetSystem, LocalDbRebuilder.episodeNumPatterns, out value);
								}
								mergedValues = mergedValues + value + currentSeparator;
							} else {
								mergedValues = mergedValues + currentSeparator;
							}
						}
						// In Equal mode, a non-matching episode-num entry that has a value is not
						// dropped. It is converted by NormalizeEpisodeNum and appended under the
						// target system's name.
						if (mode == MatchMode.Equal && current != targetSystem.ToLower() && (elementName == "episode-num" && valueList[i] != "")) {
							mergedSystems = mergedSystems + targetSystem + currentSeparator;
							string converted;
							NormalizeEpisodeNum(valueList[i], targetSystem, LocalDbRebuilder.episodeNumPatterns, out converted);
							mergedValues = mergedValues + converted + currentSeparator;
						}
						// An entry whose system and value are both empty is re-emitted under the
						// target system with an empty value, so its position is kept.
						if (valueList[i] == "" && systemList[i] == "") {
							mergedSystems = mergedSystems + targetSystem + currentSeparator;
							mergedValues = mergedValues + currentSeparator;
						}
					}
					// Every append adds a trailing separator, and the last one is removed here.
					mergedSystems = TrimSuffixText(mergedSystems, currentSeparator);
					mergedValues = TrimSuffixText(mergedValues, currentSeparator);
				}
			}
			/// <summary>
			/// Converts an episode number to the given system when that system is onscreen or
			/// xmltv_ns. For any other system, and for empty or ".." values, result stays the
			/// input.
			/// </summary>
			private static void NormalizeEpisodeNum(string value, string system, string[] patterns, out string result) {
				result = value;
				EpisodeNum episode;
				float ratio = 0;
				float threshold = 1;
				float best = 0;
				string normalized = "";
				if (value != "" && value != "..") {
					foreach (string pattern in patterns) {
						episode = EpisodeNum.Parse("onscreen", value, pattern);
						// SubPartsRatio is scaled by 6 and must reach threshold 1. Among the
						// patterns that pass and have a positive Episode, the highest score wins
						// and is rendered in onscreen form.
						ratio = 6 * episode.SubPartsRatio;
						if (ratio >= threshold && episode.Episode > 0 && ratio > best) {
							best = ratio;
							normalized = episode.ToString("onscreen");
						}
					}
					// ratio here belongs to the last pattern tried, not the best one. Only when it
					// is 0 is the raw value parsed as xmltv_ns.
					if (ratio == 0) {
						episode = EpisodeNum.Parse("xmltv_ns", value);
						ratio = 6 * episode.SubPartsRatio;
						if (ratio >= threshold) {
							normalized = episode.ToString("xmltv_ns");
						}
					}
					// normalized is parsed again to find its format: xmltv_ns first, then
					// onscreen. A positive Episode or Series counts as a match.
					if (system == "onscreen" || system == "xmltv_ns") {
						string detected = "";
						episode = EpisodeNum.Parse("xmltv_ns", normalized);
						if (episode.Episode > 0 || episode.Series > 0) {
							detected = "xmltv_ns";
						} else {
							episode = EpisodeNum.Parse("onscreen", normalized);
							if (episode.Episode > 0 || episode.Series > 0) {
								detected = "onscreen";
							}
						}
						// result is replaced only when the detected format differs from the
						// requested one. Otherwise result keeps the original value rather than
						// normalized. Onscreen output uses the first pattern.
						if (system != detected) {
							episode = EpisodeNum.Parse(detected, normalized);
							if (system == "xmltv_ns") {
								result = episode.ToString(system);
							} else {
								result = episode.ToString(system, patterns[0]);
							}
						}
					}
				}
			}
			/// <summary>
			/// Inserts plain elements. With null attributes, ApplyElementValues skips its per-value
			/// attribute splitting and gives every element an empty attribute. ReplaceInTextNodes
			/// is then called on the result with "!??!" and "|".
			/// </summary>
			private static void InsertElement(string elementName, string[] values, XmlNode programme, out XmlNode result) {
				ApplyElementValues(elementName, "", "", values, null, programme, out result);
				ReplaceInTextNodes(result, "!??!", "|");
			}
			/// <summary>
			/// Same as InsertElement, but each element's attributeName attribute is set from the
			/// parallel attributes array.
			/// </summary>
			private static void InsertElementAt(string elementName, string attributeName, string[] values, string[] attributes, XmlNode programme, out XmlNode result) {
				ApplyElementValues(elementName, "", attributeName, values, attributes, programme, out result);
				ReplaceInTextNodes(result, "!??!", "|");
			}
			/// <summary>
			/// Like InsertElementAt, but each value becomes the text of a child element named
			/// childName.
			/// </summary>
			private static void InsertElementWithRole(string elementName, string childName, string attributeName, string[] values, string[] attributes, XmlNode programme, out XmlNode result) {
				ApplyElementValues(elementName, childName, attributeName, values, attributes, programme, out result);
				ReplaceInTextNodes(result, "!??!", "|");
			}
			/// <summary>
			/// Returns the programme node unchanged and ignores every other argument. Its signature
			/// matches the Insert methods.
			/// </summary>
			private static void PassThroughNode(string elementName, string childName, string attributeName, string[] values, string[] attributes, XmlNode programme, out XmlNode result) {
				result = programme;
			}
			/// <summary>
			/// elementPath is either a name or "parent/name". attributes, when not null, must be at
			/// least as long as values. An empty values array returns without touching the
			/// programme.
			/// </summary>
			private static void ApplyElementValues(string elementPath, string childName, string attributeName, string[] values, string[] attributes, XmlNode programme, out XmlNode result) {
				result = programme;
				if (values.Length == 0) {
					return;
				}
				List<string> splitValues = new List<string>();
				List<string> splitAttributes = new List<string>();
				// A value containing '|' or altSeparator is split, and its attribute is repeated
				// once per part so the arrays stay parallel. For example, value "a|b" with
				// attribute "en" becomes values a and b with attributes en and en.
				if (attributes != null) {
					for (int i = 0; i < values.Length; i++) {
						string value = values[i];
						string attribute = attributes[i];
						if (value.Contains('|') || value.Contains(altSeparator)) {
							List<string> parts = value.Split(new char[] { altSeparator, '|' }, StringSplitOptions.None).ToList();
							splitValues.AddRange(parts);
							splitAttributes.AddRange(Enumerable.Repeat<string>(attribute, parts.Count));
						} else {
							splitValues.Add(value);
							splitAttributes.Add(attribute);
						}
					}
					values = splitValues.ToArray();
					attributes = splitAttributes.ToArray();
				}
				// Each value, and each attribute, is expanded through a SplitItems selector that
				// is created once and stored in DelegateCache.
				string[] allValues = values.SelectMany<string, string>(DelegateCache.SplitItemsSelector ?? (DelegateCache.SplitItemsSelector = DelegateCache.Instance.SplitItems)).ToArray();
				string[] allAttributes = null;
				if (attributes != null) {
					allAttributes = attributes.SelectMany<string, string>(DelegateCache.SplitItemsSelectorCopy ?? (DelegateCache.SplitItemsSelectorCopy = DelegateCache.Instance.SplitItemsCopy)).ToArray();
				}
				// Unless EnableTargetAttributeList2 is set, every attribute name except role has
				// its values reduced by CleanAttributeValues.
				if (!EnableTargetAttributeList2) {
					if (attributeName != "role") {
						CleanAttributeValues(allAttributes, out allAttributes);
					}
				}
				SplitAndPadValues(allValues, allAttributes, out string[] finalValues, out string[] finalAttributes);
				XmlElement[] elements = new XmlElement[finalValues.Length];
				// "programme/icon" gives elementName "icon" and parentName "programme". A path
				// with no '/' gives a parentName equal to elementName.
				string elementName = elementPath.Substring(elementPath.LastIndexOf('/') + 1);
				string parentName = elementPath.Replace("/" + elementName, "");
				// When the path names a parent that appears in the programme's XML and is not the
				// programme itself, work moves to the first descendant with that name.
				if (parentName != elementName && programme.OuterXml.Contains("<" + parentName) && programme.Name != parentName) {
					programme = programme.SelectSingleNode(".//" + parentName);
				}
				// For programme/icon, a value with no attribute is moved into the attribute slot,
				// leaving the element text empty.
				if (elementPath == "programme/icon") {
					for (int j = 0; j < finalValues.Length; j++) {
						if (finalValues[j] != null && finalAttributes[j] == "") {
							finalAttributes[j] = finalValues[j];
							finalValues[j] = "";
						}
					}
				}
				// An empty first value together with an empty first attribute means deletion.
				// Matching existing elements are removed and the method returns without inserting
				// anything.
				if (finalValues.Length == 0 || finalValues[0] == "") {
					if (finalAttributes.Length == 0 || finalAttributes[0] == "") {
						FindChildElements(programme, elementPath, out List<XmlNode> existing);
						// With no values at all, every element found by FindChildElements is
						// removed, except the first one when the path is title.
						if (finalValues.Length == 0) {
							for (int k = 0; k < existing.Count; k++) {
								if (!(elementPath == "title" && k == 0)) {
									existing[k].ParentNode.RemoveChild(existing[k]);
								}
							}
						} else if (finalValues[0] == "") {
							// This removes only elements whose attributeName attribute equals the
							// first attribute. For title, remaining counts down each removal.
							int remaining = existing.Count;
							for (int m = 0; m < existing.Count; m++) {
								if (existing[m].Attributes.Count != 0 && existing[m].Attributes[attributeName]?.Value == finalAttributes[0] && remaining > 0) {
									existing[m].ParentNode.RemoveChild(existing[m]);
									if (elementPath == "title") {
										remaining--;
									}
								}
							}
						}
						return;
					}
				}
				// Otherwise one element is created per value in the shared xmltvDocument. Without
				// a childName, the literal "dummy" creates an element with no text.
				for (int n = 0; n < elements.Length; n++) {
					elements[n] = LocalDbRebuilder.xmltvDocument.CreateElement(elementName);
					if (childName != "") {
						XmlNode childNode = LocalDbRebuilder.xmltvDocument.CreateElement(childName);
						childNode.InnerText = finalValues[n];
						elements[n].AppendChild(childNode);
					} else if (finalValues[n] != "dummy") {
						elements[n].InnerText = finalValues[n];
					}
					// review elements always get type="text".
					if (elementPath == "review") {
						elements[n].SetAttribute("type", "text");
					}
					// An attribute repeated across the separator collapses to a single value.
					// Empty and "?" attributes are not written.
					SimplifyRepeatedValue(finalAttributes[n], out finalAttributes[n]);
					if (finalAttributes[n] != "" && finalAttributes[n] != "?") {
						elements[n].SetAttribute(attributeName, finalAttributes[n]);
					}
					XmlElement element = elements[n];
					// An element without text is skipped, except icon. An icon is skipped instead
					// when it has no attribute.
					if (!(element.InnerText == "" && elementName != "icon")) {
						if (!(elementName == "icon" && finalAttributes[n] == "")) {
							// Validating first gives the programme's nodes the SchemaInfo that
							// FindSchemaMatch reads to find a position.
							LocalDbRebuilder.xmltvDocument.Validate(LocalDbRebuilder.schemaValidation, programme);
							XmlNode anchor = FindSchemaMatch(programme, element, LocalDbRebuilder.schemaSet);
							if (anchor != null) {
								// When an element of the same name exists, the first new element
								// goes before the first existing one and all existing ones are
								// removed. Later elements go after the anchor, which is the last
								// same-named node, so they keep their order.
								if (anchor.Name == element.Name) {
									XmlNode parent = anchor.ParentNode;
									if (n == 0) {
										FindChildElements(programme, element.Name, out List<XmlNode> siblings);
										for (int q = 0; q < siblings.Count; q++) {
											if (q == 0) {
												parent.InsertBefore(element, siblings[q]);
											}
											siblings[q].ParentNode.RemoveChild(siblings[q]);
										}
									} else {
										parent.InsertAfter(element, anchor);
									}
								} else {
									// The anchor is a later sibling in schema order, so the
									// element's parent is looked up by path in the schema
									// document. If the programme has no such parent, a new
									// container holding the element is inserted before the anchor
									// and the programme is validated again.
									XmlNode schemaParent = LocalDbRebuilder.xmlSchema.SelectSingleNode("//" + elementPath).ParentNode;
									parentName = schemaParent.Name;
									if (!programme.OuterXml.Contains("<" + parentName)) {
										XmlNode container = LocalDbRebuilder.xmltvDocument.CreateElement(parentName);
										container.AppendChild(element);
										programme.InsertBefore(container, anchor);
										LocalDbRebuilder.xmltvDocument.Validate(LocalDbRebuilder.schemaValidation, programme);
									} else {
										// Otherwise the element joins the existing parent. It goes
										// before the anchor when the anchor is inside that parent,
										// else before the parent's own schema-order match, else at
										// the parent's end.
										schemaParent = programme.SelectSingleNode(parentName);
										if (anchor.ParentNode.Name == parentName) {
											anchor.ParentNode.InsertBefore(element, anchor);
										} else {
											anchor = FindSchemaMatch(schemaParent, element, LocalDbRebuilder.schemaSet);
											if (anchor == null) {
												programme.SelectSingleNode(parentName).AppendChild(element);
											} else {
												anchor.ParentNode.InsertBefore(element, anchor);
											}
										}
									}
								}
							} else {
								// With no schema match, the element is appended at the end of the
								// programme.
								programme.AppendChild(element);
							}
						}
					}
				}
			}
			/// <summary>
			/// Collapses a value made of one repeated part into that part. For example, parts "en"
			/// and "en" give "en", while "en" and "fr" stay unchanged. When currentSeparator is
			/// "|", the value is always returned as is.
			/// </summary>
			private static void SimplifyRepeatedValue(string value, out string result) {
				result = value;
				string separator = currentSeparator;
				if (separator == "|") {
					return;
				}
				// If the value lacks the full separator but contains its space-trimmed form, the
				// trimmed form is used for splitting.
				if (!value.Contains(separator) && value.Contains(currentSeparator.Trim(' '))) {
					separator = currentSeparator.Trim(' ');
				}
				string[] parts = value.Split(separator, StringSplitOptions.None);
				if (parts.Count() > 1 & parts.Distinct().Count() == 1) {
					List<string> distinct = parts.Distinct().ToList();
					if (distinct[0] == "?") {
						result = distinct[0];
						return;
					}
					result = distinct[0];
				}
			}
			/// <summary>
			/// Each '|' part of each attribute is split at non-word characters and the pieces are
			/// filtered by the cached predicate. The part becomes its single distinct piece, or
			/// empty when there are zero or several distinct pieces. For example, "en en" becomes
			/// "en" and "en,fr" becomes "".
			/// </summary>
			private static void CleanAttributeValues(string[] values, out string[] cleaned) {
				cleaned = values;
				if (values == null) {
					return;
				}
				for (int i = 0; i < values.Length; i++) {
					string[] parts = values[i].Split('|');
					// cleaned and values are the same array, so this splits the same string as
					// parts, and the input array is changed in place.
					string[] results = cleaned[i].Split('|');
					cleaned[i] = "";
					for (int j = 0; j < parts.Length; j++) {
						string[] words = Array.FindAll<string>(Regex.Split(parts[j], "\\W"), DelegateCache.NonEmptyPredicateCopy ?? (DelegateCache.NonEmptyPredicateCopy = DelegateCache.Instance.IsNonEmptyCopy));
						if (words.Distinct().Count() != 1) {
							results[j] = "";
						} else {
							results[j] = words.Distinct().ToArray()[0];
						}
					}
					cleaned[i] = string.Join("|", results);
				}
			}
			/// <summary>
			/// Flattens the attributes by '|'. Values are split by '|' only when the value count
			/// differs from the flattened attribute count. For example, values ["a|b"] with null
			/// attributes become a and b with two empty attributes, while values ["a|b"] with
			/// attributes ["x"] keep "a|b" whole.
			/// </summary>
			private static void SplitAndPadValues(string[] values, string[] attributes, out string[] splitValues, out string[] splitAttributes) {
				splitValues = null;
				splitAttributes = null;
				List<string> valueList = new List<string>();
				List<string> attributeList = new List<string>();
				if (attributes != null) {
					foreach (string attribute in attributes) {
						attributeList.AddRange(attribute.Split('|').ToList());
					}
				}
				foreach (string value in values) {
					if (values.Length != attributeList.Count) {
						valueList.AddRange(value.Split('|').ToList());
					} else {
						valueList.Add(value);
					}
				}
				// Null attributes, or a single empty attribute, become one empty attribute per
				// value.
				if (attributes == null || attributes.Length == 1 && attributes[0] == "") {
					attributeList = Enumerable.Repeat<string>("", valueList.Count).ToList();
				}
				// Iterates backwards so RemoveAt does not shift entries still to be checked. A
				// pair is dropped only when both value and attribute are empty. attributeList must
				// be at least as long as valueList here.
				for (int i = valueList.Count - 1; i >= 0; i--) {
					if (valueList[i] == "" && attributeList[i] == "") {
						valueList.RemoveAt(i);
						attributeList.RemoveAt(i);
					}
				}
				splitValues = valueList.ToArray();
				// An empty attribute list is padded with empty strings to the length of the
				// values, so callers always get two arrays of equal length.
				if (attributeList.Count != 0) {
					splitAttributes = attributeList.ToArray();
				} else {
					for (int j = 0; j < splitValues.Length; j++) {
						attributeList.Add("");
					}
					splitAttributes = attributeList.ToArray();
				}
			}
			/// <summary>
			/// Looks one level below each child. For a path, only the segment after the first '/'
			/// is matched. A direct child with that name is added together with all of its element
			/// children. Any other child contributes its children that have the name.
			/// </summary>
			private static void FindChildElements(XmlNode parent, string name, out List<XmlNode> found) {
				if (name.Contains('/')) {
					name = name.Split('/')[1];
				}
				found = new List<XmlNode>();
				XmlNode candidate;
				foreach (XmlNode child in parent.ChildNodes) {
					if (child.Name != name) {
						for (int i = 0; i < child.ChildNodes.Count; i++) {
							candidate = child.ChildNodes[i];
							if (candidate.NodeType != XmlNodeType.Element) {
								candidate = child;
							}
							if (candidate.Name == name) {
								found.Add(candidate);
							}
						}
					} else {
						found.Add(child);
						for (int j = 0; j < child.ChildNodes.Count; j++) {
							if (child.ChildNodes[j].NodeType == XmlNodeType.Element) {
								found.Add(child.ChildNodes[j]);
							}
						}
					}
				}
			}
			/// <summary>
			/// When the entry at key 0 has an empty second item, every element found by
			/// FindChildElements is removed, except the first title, and the programme is
			/// revalidated. Key 0 must exist and hold at least two items.
			/// </summary>
			private static void RemoveEmptyElements(XmlNode programme, string elementName, Dictionary<Int32, string[]> values) {
				if (values[0][1] == "") {
					FindChildElements(programme, elementName, out List<XmlNode> existing);
					for (int i = 0; i < existing.Count; i++) {
						if (!(elementName == "title" && i == 0)) {
							existing[i].ParentNode.RemoveChild(existing[i]);
						}
					}
					LocalDbRebuilder.xmltvDocument.Validate(LocalDbRebuilder.schemaValidation, programme);
				}
			}
			/// <summary>
			/// Pre-order, depth-first: adds the node itself, then recurses into element children
			/// only. The root is added whatever its node type, since FindSchemaMatch passes every
			/// child, text included.
			/// </summary>
			private static void CollectElementNodes(XmlNode node, List<XmlNode> nodes) {
				if (node == null) {
					return;
				}
				nodes.Add(node);
				foreach (XmlNode child in node.ChildNodes) {
					if (child.NodeType == XmlNodeType.Element) {
						CollectElementNodes(child, nodes);
					}
				}
			}
			/// <summary>
			/// Scans all nodes under parent in document order, skipping nodes that have no
			/// SchemaElement. If the new element's local name and namespace match a node, it
			/// returns the last such node. Before any match, it returns the first node that the
			/// schema orders after the new element. Otherwise it returns null.
			/// </summary>
			private static XmlNode FindSchemaMatch(XmlNode parent, XmlElement element, XmlSchemaSet schemas) {
				XmlNode match = element;
				bool found = false;
				List<XmlNode> nodes = new List<XmlNode>();
				foreach (object child in parent.ChildNodes) {
					CollectElementNodes((XmlNode)child, nodes);
				}
				foreach (XmlNode node in nodes) {
					IXmlSchemaInfo schemaInfo = node.SchemaInfo;
					if (schemaInfo != null && schemaInfo.SchemaElement != null) {
						XmlSchemaElement schemaElement = schemaInfo.SchemaElement;
						string ns = schemaElement.QualifiedName.Namespace;
						if (schemaElement.QualifiedName.Name == element.LocalName && ns == element.NamespaceURI) {
							found = true;
							match = node;
						} else if (!found) {
							int order = CompareElementOrder(schemaElement.QualifiedName, element.LocalName, schemas);
							if (order > 0) {
								return (node);
							}
						}
					}
				}
				if (found) {
					return (match);
				}
				return (null);
			}
			/// <summary>
			/// Finds both names' positions in the enumeration of schemas.GlobalElements, comparing
			/// keys by their ToString form. A positive result means name comes after otherName. If
			/// either name is missing, the result is 0.
			/// </summary>
			private static int CompareElementOrder(XmlQualifiedName name, string otherName, XmlSchemaSet schemas) {
				XmlSchemaObjectTable elements = schemas.GlobalElements;
				int nameIndex = -1;
				int otherIndex = -1;
				int index = 0;
				IDictionaryEnumerator enumerator = elements.GetEnumerator();
				while (enumerator.MoveNext()) {
					XmlQualifiedName key = (XmlQualifiedName)enumerator.Key;
					if (key.ToString() == name.Name) {
						nameIndex = index;
					} else if (key.ToString() == otherName) {
						otherIndex = index;
					}
					index++;
				}
				if (nameIndex >= 0 && otherIndex >= 0) {
					return (nameIndex - otherIndex);
				}
				return (0);
			}
			/// <summary>
			/// Strips a parenthesised tail from each title in place, from the optional whitespace
			/// before '(' through the last ')'; for example, "Film (2001)" becomes "Film".
			/// Utils.RemoveDuplicates then runs with the site's StringMatch. Each result after the
			/// first is swapped for the first original title that starts with it and contains such
			/// a tail. The caller's titles array keeps the stripped forms.
			/// </summary>
			private static void DeduplicateTitles(string[] titles, out string[] result) {
				List<string> originals = titles.ToList<string>();
				string pattern = "\\s*?\\(\\s*.+\\)";
				for (int i = 0; i < titles.Length; i++) {
					titles[i] = Regex.Replace(titles[i], pattern, "");
				}
				result = Utils.RemoveDuplicates(titles, "name", LocalDbRebuilder.currentSite.StringMatch, true, "all", "keepfirst");
				for (int j = 1; j < result.Length; j++) {
					foreach (string original in originals) {
						Match match = Regex.Match(original, pattern);
						if (original.StartsWith(result[j]) && match.Success) {
							result[j] = original;
							break;
						}
					}
				}
			}
			/// <summary>
			/// Applies each rule in turn, each working on the previous rule's output. Empty text is
			/// returned as is. "max_chars=100" parses to command max_chars with setting 100.
			/// "cleanup(style=x)" parses to command cleanup, option style and setting x.
			/// </summary>
			private string ApplyTextLimit(string[] rules, string text) {
				if (text != "") {
					foreach (string rule in rules) {
						char[] separators = new char[] { '=', '(' };
						string command = rule.Split(separators)[0].Trim();
						string setting = "";
						char[] trimChars = new char[] { '\'', ')', ' ' };
						if (rule.Contains("=")) {
							setting = rule.Split('=')[1].Trim().TrimEnd(trimChars);
						}
						string option = "";
						if (rule.Contains("(") && rule.Contains(")")) {
							option = rule.Split('(')[1].Split('=')[0].Trim().TrimEnd(trimChars);
						}
						string[] parts;
						// Every command except max_elements works on each separator-joined part. A
						// trailing "(...)" suffix on a part is set aside and reattached unchanged
						// afterwards.
						if (command != "max_elements") {
							parts = text.Split(currentSeparator, StringSplitOptions.None);
						} else {
							parts = new string[] { text };
						}
						text = "";
						for (int i = 0; i < parts.Length; i++) {
							string suffix = "";
							string part = parts[i];
							if (command != "max_elements") {
								if (part.EndsWith(")") && part.Contains("(")) {
									suffix = part.Substring(part.LastIndexOf("("));
								}
								if (suffix != "") {
									part = part.Replace(suffix, "");
								}
							}
							int limit = 1;
							switch (command) {
								// Keeps the first limit characters (200 when the setting doesn't
								// parse) and appends "..". A cut that leaves a partial " #@#"
								// marker at the end is completed and then removed together with
								// the marker.
								case "max_chars": {
										char[] chars = part.ToCharArray();
										if (!int.TryParse(setting, out limit)) {
											limit = 200;
										}
										if (chars.Length > limit) {
											part = "";
											for (int k = 0; k < chars.Length; k++) {
												if (k < limit) {
													part += chars[k];
												}
											}
											if (part.EndsWith(" #")) {
												part += "@#";
											}
											if (part.EndsWith(" #@")) {
												part += "#";
											}
											if (part.EndsWith(" #@#")) {
												part = part.Substring(0, part.LastIndexOf(" #@#"));
											}
											part += "..";
										}
										break;
									}
								// Splits on single spaces. Each "#@#" word raises both the loop
								// bound and the limit, so markers are not counted. For example,
								// limit 2 with "a #@# b c" gives "a #@# b..". truncated uses the
								// original count, with a default limit of 50.
								case "max_words": {
										string[] words = part.Split(' ', StringSplitOptions.None);
										if (!int.TryParse(setting, out limit)) {
											limit = 50;
										}
										int wordCount = words.Length;
										bool truncated = wordCount > limit;
										part = "";
										for (int k = 0; k < wordCount; k++) {
											if (k < words.Length) {
												if (words[k] == "#@#") {
													wordCount++;
													limit++;
												}
												if (k < limit) {
													part = part + words[k] + " ";
												}
											}
										}
										part = part.TrimEnd(' ');
										if (truncated == true) {
											part += "..";
										}
										break;
									}
								// Counts ". " matches. With more than limit matches (default 1),
								// the text is cut at the limit-th match, dropping its period, and
								// ".." is added. For example, limit 1 turns "A. B. C" into "A..".
								case "max_sentences": {
										if (!int.TryParse(setting, out limit)) {
											limit = 1;
										}
										MatchCollection sentences = Regex.Matches(part, "\\. ");
										if (sentences.Count > limit) {
											part = part.Substring(0, sentences[limit - 1].Index);
											part += "..";
										}
										break;
									}
								// Works on the whole text. It keeps the first limit
								// separator-joined entries (default 1), joins them with " #@# "
								// instead of the separator, and adds no "..".
								case "max_elements": {
										if (!int.TryParse(setting, out limit)) {
											limit = 1;
										}
										string[] elements = part.Split(currentSeparator, StringSplitOptions.None);
										if (elements.Length > limit) {
											part = "";
											for (int k = 0; k < limit; k++) {
												if (k != limit - 1) {
													part = part + elements[k] + " #@# ";
												} else {
													part += elements[k];
												}
											}
										}
										break;
									}
								// Option style passes the setting as the style, which otherwise is
								// "none". Option tags turns the setting into a space-separated tag
								// list after replacing double quotes with spaces. Both go to
								// ElementProcessor.ApplyFilterChain.
								case "cleanup": {
										ElementProcessor processor = new ElementProcessor();
										string style = "none";
										if (option == "style") {
											style = setting;
										}
										string[] tags = null;
										if (option == "tags") {
											tags = setting.Replace('"', ' ').Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
										}
										part = processor.ApplyFilterChain(part, style, tags);
										break;
									}
							}
							// Parts are joined again with currentSeparator, each followed by its
							// set-aside suffix.
							if (i < parts.Length - 1) {
								text = text + part + suffix + currentSeparator;
							} else {
								text = text + part + suffix;
							}
						}
					}
				}
				return text;
			}
		}
	}
}
