/*
 * Extracts product information from free-text strings by matching them against regular
 * expressions. It classifies matches as brand, range, sub-range, SKU and serial number. Brand,
 * range and SKU patterns are read from a local SQLite database; the constructor has that database
 * initialized and then opens it. Analyze walks the input strings in order and hands each one to
 * SearchForTypes, which calls one Search method per type still missing. Each Search method uses
 * MatchInModels to find the first matching pattern. A static lock serializes every database read
 * across all instances.
 */
using dorvefen.crossplatform.core.AssetInformationReader.RegexModels;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using MvvmCross.Plugin.File;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace dorvefen.crossplatform.helpers.AssetInformationReader
{
    public class ProductInformationRegexHelper : IProductInformationRegexHelper
    {
        /// <summary>
        /// The lock is static, so reads from every instance of this helper are serialized, even
        /// though each instance has its own connection.
        /// </summary>
        private static readonly object locker = new object();

        private const string DatabaseFolder = "AIR";
        private const string DatabaseFileName = "AIRDatas.sql";

        /// <summary>
        /// Assigned once by CreateConnexion in the constructor and reused for every query
        /// afterwards.
        /// </summary>
        private SQLiteConnection Connection;
        private readonly IMvxFileStore mvxFileStore;

        public ProductInformationRegexHelper(IMvxFileStore mvxFileStore, IRegexDatabaseInitializer regexDatabaseInitializer)
        {
            this.mvxFileStore = mvxFileStore;

            // This runs before CreateConnexion, so the database file under the AIR folder is
            // prepared before the connection is opened on the same path.
            regexDatabaseInitializer.InitializeDatabase(DatabaseFolder, DatabaseFileName);

            CreateConnexion();
        }

        void CreateConnexion()
        {
            var connectionPath = Path.Combine(mvxFileStore.NativePath(DatabaseFolder), DatabaseFileName);
            // Create makes an empty file if none exists, and FullMutex serializes use of the
            // connection at the SQLite level. BusyTimeout is 0 days, 0 hours, 5 minutes and 0
            // seconds, so a locked database is waited on for up to five minutes.
            Connection = new SQLiteConnection(connectionPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true)
            {
                BusyTimeout = new System.TimeSpan(0, 0, 5, 0)
            };
        }

        /// <summary>
        /// Reads the whole table on every call, so new patterns are picked up by the next search.
        /// On a SQLite error it records the error and returns an empty list, which the callers
        /// treat as no match.
        /// </summary>
        List<T> GetAll<T>() where T : new()
        {
            try
            {
                lock (locker)
                {
                    return Connection.Table<T>().ToList();
                }
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
                return new List<T>();
            }
        }

        /// <summary>
        /// Compares case-insensitively by lowercasing both sides, so "ab12" finds a stored "AB12".
        /// Returns null when nothing is found or the query fails.
        /// </summary>
        SkuProductsModel FindSku(string value)
        {
            try
            {
                lock (locker)
                {
                    return Connection.Table<SkuProductsModel>().FirstOrDefault(item => item.Sku.ToLower() == value.ToLower());
                }
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
                return null;
            }
        }


        /// <summary>
        /// Unlike FindSku, this comparison is exact and case-sensitive.
        /// </summary>
        SubRangeModel FindSubRange(string value)
        {
            try
            {
                lock (locker)
                {
                    return Connection.Table<SubRangeModel>().FirstOrDefault(item => item.ProductSubRange == value);
                }
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
                return null;
            }
        }

        /// <summary>
        /// Earlier strings take priority: once a type is found, later strings are not searched for
        /// it. The loop stops early when every type has been found.
        /// </summary>
        public List<ProductInformationResult> Analyze(params string[] values)
        {
            List<ProductInformationResult> products = new List<ProductInformationResult>();
            // SUB_RANGE is never searched on its own, because SearchRange produces it together
            // with a range match.
            List<ProductInformationResultType> typesToSearch = Enum.GetValues(typeof(ProductInformationResultType)).Cast<ProductInformationResultType>().Where(p => p != ProductInformationResultType.SUB_RANGE).ToList();

            for (int index = 0; typesToSearch.Any() && index < values.Count(); index++)
            {
                var result = SearchForTypes(values[index], typesToSearch);
                products.AddRange(result);
                var foundTypes = result.Select(r => r.Type);
                // For example, suppose the first value yields BRAND and RANGE. Only SKU and
                // SERIAL_NUMBER, plus any other enum members, are then tried on the second value.
                // Removing SUB_RANGE here has no effect, since it was never in the list.
                typesToSearch = typesToSearch.Except(foundTypes).ToList();
            }

            return products;
        }

        /// <summary>
        /// Returns true whenever a range pattern matches, even if no sub-range is found. In that
        /// case subRangeResult stays null.
        /// </summary>
        private bool SearchRange(string value, out ProductInformationResult rangeResult, out ProductInformationResult subRangeResult)
        {
            List<RangeRegexModel> rangeRegexModels = GetAll<RangeRegexModel>();
            var match = MatchInModels(value, rangeRegexModels);
            subRangeResult = null;

            if (match == null)
            {
                rangeResult = null;
                return false;
            }

            rangeResult = new ProductInformationResult
            {
                Code = match.RegexModel.Code,
                Type = ProductInformationResultType.RANGE
            };

            // The sub-range key is built as the pattern's Prefix, plus the text captured by the
            // "subrange" group, plus the pattern's Suffix. If the pattern has no such group, the
            // captured text is empty, and the key is just prefix plus suffix.
            string subRangeModelValue = match.RegexModel.Prefix + match.Match.Groups["subrange"]?.Value + match.RegexModel.Suffix;

            // When prefix, capture and suffix are all empty, the key is blank and the sub-range
            // lookup is skipped.
            if (!string.IsNullOrWhiteSpace(subRangeModelValue))
            {
                var subRangeModel = FindSubRange(subRangeModelValue);
                if (subRangeModel != null)
                {
                    subRangeResult = new ProductInformationResult
                    {
                        Code = subRangeModel.SubRangeCode,
                        Type = ProductInformationResultType.SUB_RANGE
                    };
                }
            }

            return true;
        }

        private bool SearchBrand(string value, out ProductInformationResult result)
        {
            List<BrandRegexModel> brandRegexModels = GetAll<BrandRegexModel>();
            var match = MatchInModels(value, brandRegexModels);

            if (match == null)
            {
                result = null;
                return false;
            }

            result = new ProductInformationResult
            {
                Code = match.RegexModel.Code,
                Type = ProductInformationResultType.BRAND
            };

            return true;
        }

        /// <summary>
        /// A SKU needs two checks: a pattern must match, and its "sku" capture must also exist in
        /// the SKU products table. Matching the pattern alone returns false.
        /// </summary>
        private bool SearchSku(string value, out ProductInformationResult skuResult)
        {
            List<SkuRegexModel> skuRegexModels = GetAll<SkuRegexModel>();
            var match = MatchInModels(value, skuRegexModels);

            if (match == null)
            {
                skuResult = null;
                return false;
            }

            var skuValue = match.Match.Groups["sku"]?.Value;
            var sku = FindSku(skuValue);

            if (sku == null)
            {
                skuResult = null;
                return false;
            }

            // Code comes from the stored row, not from the captured text, so the result takes the
            // table's spelling even when the input differs in case.
            skuResult = new ProductInformationResult
            {
                Code = sku.Sku,
                Type = ProductInformationResultType.SKU
            };

            return true;
        }

        private bool SearchSerialNumber(string value, out ProductInformationResult result)
        {
            // The pattern is built in code rather than read from the database. It requires a
            // serial-number label, then an optional separator, then a "serial" capture of 6 to 50
            // word characters, hyphens or dots. The lookahead requires a digit among the leading
            // word characters.
            var match = MatchInModels(value, new List<BaseRegexModel> { new BaseRegexModel { Regex = @"(\b([Ss]([Eeé][Rr][Ii][AaEe][Ll]?)?)[\.\/I\s]*([Nn](([Uuú][Mm][Bb]?[Eeé][Rr][Oo]?)|[oº])?)|(^N[oº])|(!21))[=\.:\s\/]*(?<serial>(?=\w*\d)(\w|\-|\.){6,50})" } });

            if (match == null)
            {
                result = null;
                return false;
            }

            var serialNumber = match.Match.Groups["serial"]?.Value;

            if (serialNumber == null)
            {
                result = null;
                return false;
            }

            result = new ProductInformationResult
            {
                Code = serialNumber,
                Type = ProductInformationResultType.SERIAL_NUMBER
            };

            return true;
        }

        /// <summary>
        /// Each requested type is tried independently on the same value, and all hits are returned
        /// together. RANGE can add two results: the range and its sub-range.
        /// </summary>
        private List<ProductInformationResult> SearchForTypes(string value, List<ProductInformationResultType> typeToSearch)
        {
            List<ProductInformationResult> resultsFound = new List<ProductInformationResult>();

            foreach (ProductInformationResultType type in typeToSearch)
            {
                switch (type)
                {
                    case ProductInformationResultType.BRAND:
                        {
                            if (SearchBrand(value, out var result))
                            {
                                resultsFound.Add(result);
                            }

                            break;
                        }

                    case ProductInformationResultType.RANGE:
                        {
                            if (SearchRange(value, out var result, out var subRangeResult))
                            {
                                resultsFound.Add(result);
                                if (subRangeResult != null)
                                {
                                    resultsFound.Add(subRangeResult);
                                }
                            }

                            break;
                        }

                    case ProductInformationResultType.SKU:
                        {
                            if (SearchSku(value, out var result))
                            {
                                resultsFound.Add(result);
                            }

                            break;
                        }

                    case ProductInformationResultType.SERIAL_NUMBER:
                        {
                            if (SearchSerialNumber(value, out var result))
                            {
                                resultsFound.Add(result);
                            }

                            break;
                        }
                    // Any other enum member has no search and yields nothing.
                    default: break;
                }
            }

            return resultsFound;
        }

        /// <summary>
        /// Patterns are tried in list order, and the first successful match wins. That match is
        /// returned together with its model, so callers can read named groups. The method returns
        /// null when the list is empty or nothing matches. Matching uses the stored pattern text
        /// without extra options, so case sensitivity depends on the pattern itself.
        /// </summary>
        public RegexResult<T> MatchInModels<T>(string value, List<T> patterns) where T : BaseRegexModel
        {
            foreach (var pattern in patterns)
            {
                Match match = Regex.Match(value, pattern.Regex);

                if (match.Success)
                {
                    return new RegexResult<T>
                    {
                        RegexModel = pattern,
                        Match = match
                    };
                }
            }

            return null;
        }
    }
}
