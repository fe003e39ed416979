/*
 * Stores min-retail-price control records as a small file database: one CSV file per day, named by
 * its date, plus five lookup files that map repeated strings (marketplace, product name, seller,
 * affiliate, URL) to integer keys. Merging groups records by day, turns their strings into keys
 * through lazily created TwoWayDictionary instances, rewrites each affected day file and then
 * saves the dictionaries. Loading picks day files by the date in their names, reads the rows back
 * and turns the keys into strings again through the same dictionaries. A reader-writer lock guards
 * each single day file while it is read or written. The dictionaries are shared across calls and
 * are saved again on Dispose.
 */
using System.Globalization;
using CsvHelper;
using Lib.NetExtension.Extensions;
using Lib.NetExtension.Helpers;
using Lib.NetExtension.Misc;
using Common.Define.Services;
using Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;
using Common.Services.Evrenor.WebParsers;
using CsvHelper.Configuration;
using Lib.ChromeBrowser;
using OpenQA.Selenium.Chrome;

namespace Common.Services.Evrenor
{
    /// <summary>
    /// One instance owns its dictionaries for its whole lifetime, so each dictionary file is read
    /// from disk at most once per instance.
    /// </summary>
    public class EvrenorMinRetailPriceControl : IEvrenorMinRetailPriceControl
    {
        /// <summary>
        /// Each dictionary has its own lock object, so creating one dictionary for the first time
        /// does not wait on another; each lock only guards the null check and the construction.
        /// </summary>
        private readonly object _urlDictionaryLock = new();
        private readonly object _marketplaceDictionaryLock = new();
        private readonly object _affiliateDictionaryLock = new();
        private readonly object _productNameDictionaryLock = new();
        private readonly object _sellerDictionaryLock = new();

        /// <summary>
        /// Shared by all day files: LoadFromLocalDatabase takes it for reading and
        /// MergeToLocalDatabase for writing, each around a single file, never across a whole load
        /// or merge.
        /// </summary>
        private readonly ReaderWriterLockLite _readWriteLock = new();

        /// <summary>
        /// Null until first requested; the matching Get...Dictionary method creates it and then
        /// reuses it.
        /// </summary>
        private TwoWayDictionary? _urlDictionary;
        private TwoWayDictionary? _marketplaceDictionary;
        private TwoWayDictionary? _affiliateDictionary;
        private TwoWayDictionary? _productNameDictionary;
        private TwoWayDictionary? _sellerDictionary;

        /// <summary>
        /// Only files with this extension count as day files; the dictionary files end in .dat and
        /// are never picked up.
        /// </summary>
        private const string FileExt = ".csv";

        [UsedByResolver]
        public EvrenorMinRetailPriceControl(
            IApplicationContext applicationContext
        )
        {
            // The folder is not created here; if it is missing, loading simply finds no files.
            DatabaseFolder = Path.Combine(applicationContext.SharedFolder, "DB", "EvrenorMrpControl");
        }

        /// <summary>
        /// Creates the dictionary on the first call, which reads its file from disk, and returns
        /// the same instance on later calls. The other four getters work the same way.
        /// </summary>
        private TwoWayDictionary GetUrlDictionary()
        {
            lock (_urlDictionaryLock)
            {
                if (_urlDictionary == null)
                    _urlDictionary = new TwoWayDictionary(UrlDictionaryFileName);
                
                return _urlDictionary;
            }
        }
        
        private TwoWayDictionary GetMarketplaceDictionary()
        {
            lock (_marketplaceDictionaryLock)
            {
                if (_marketplaceDictionary == null)
                    _marketplaceDictionary = new TwoWayDictionary(MarketplaceDictionaryFileName);
                
                return _marketplaceDictionary;
            }
        }

        private TwoWayDictionary GetAffiliateDictionary()
        {
            lock (_affiliateDictionaryLock)
            {
                if (_affiliateDictionary == null)
                    _affiliateDictionary = new TwoWayDictionary(AffiliateDictionaryFileName);
                
                return _affiliateDictionary;
            }
        }

        private TwoWayDictionary GetProductNameDictionary()
        {
            lock (_productNameDictionaryLock)
            {
                if (_productNameDictionary == null)
                    _productNameDictionary = new TwoWayDictionary(ProductNameDictionaryFileName);
                
                return _productNameDictionary;
            }
        }
        
        private TwoWayDictionary GetSellerDictionary()
        {
            lock (_sellerDictionaryLock)
            {
                if (_sellerDictionary == null)
                    _sellerDictionary = new TwoWayDictionary(SellerDictionaryFileName);
                
                return _sellerDictionary;
            }
        }
        
        public IEvrenorMinRetailPriceControlReportReader CreateReportReader()
        {
            return new EvrenorMinRetailPriceControlReportReader();
        }

        /// <summary>
        /// Returns every marketplace ever stored in the dictionary file, including ones whose day
        /// files have since been cleared, because clearing never touches the dictionaries.
        /// </summary>
        public IReadOnlyList<string> GetAllMarketplaces()
        {
            return GetMarketplaceDictionary().GetAllValues();
        }

        public IReadOnlyList<string> GetAllSellers()
        {
            return GetSellerDictionary().GetAllValues();
        }

        private string DatabaseFolder { get; }
        
        private string UrlDictionaryFileName => Path.Combine(DatabaseFolder, "Dictionary.Url.dat");
        private string MarketplaceDictionaryFileName => Path.Combine(DatabaseFolder, "Dictionary.Marketplace.dat");
        private string AffiliateDictionaryFileName => Path.Combine(DatabaseFolder, "Dictionary.Affiliate.dat");
        private string ProductNameDictionaryFileName => Path.Combine(DatabaseFolder, "Dictionary.ProductName.dat");
        private string SellerDictionaryFileName => Path.Combine(DatabaseFolder, "Dictionary.Seller.dat");
        
        /// <summary>
        /// Keeps only files whose name without the extension parses exactly as yyyyMMdd, so other
        /// csv files in the folder are ignored; a missing folder gives an empty list.
        /// </summary>
        private IReadOnlyList<FileDescriptor> GetAllFiles()
        {
            if (Directory.Exists(DatabaseFolder))
                return Directory
                    .EnumerateFiles(DatabaseFolder, "*" + FileExt)
                    .Select(FileDescriptor.TryCreate)
                    .Where(x => x != null)
                    .ToArrayNotNull();

            return Array.Empty<FileDescriptor>();
        }
        
        /// <summary>
        /// Appends to targetList the records whose time lies within startDateTime and endDateTime,
        /// both ends inclusive. When whereFunc is given, it filters the records after their keys
        /// have been turned back into strings.
        /// </summary>
        public void LoadFromLocalDatabase(
            DateTime startDateTime, 
            DateTime endDateTime,
            List<EvrenorMinRetailPriceControlRecord> targetList,
            Func<EvrenorMinRetailPriceControlRecord, bool>? whereFunc = null)
        {
            var startDate = DateOnly.FromDateTime(startDateTime);
            // endDate is exclusive and one day past the end, so the end day's own file is still
            // read; for an end of 15:00 on day D it is D+1. MaxValue is passed through unchanged
            // because adding a day to it would throw.
            var endDate = DateOnly.FromDateTime(endDateTime == DateTime.MaxValue ? endDateTime : endDateTime.AddDays(1));

            foreach (var fileDescriptor in GetAllFiles())
            {
                if (fileDescriptor.Date < startDate)
                    continue;
                if (fileDescriptor.Date >= endDate)
                    continue;

                // The read lock is held for one file at a time, so a merge can rewrite other days
                // between files.
                using (_readWriteLock.EnterRead())
                {
                    // Checked again under the lock because the file may have been deleted after it
                    // was listed.
                    if (!File.Exists(fileDescriptor.FileName))
                        continue;
                    
                    // Lowercasing the headers makes the match between CSV columns and
                    // DatabaseRecord properties case-insensitive.
                    var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture) 
                        { PrepareHeaderForMatch = args => args.Header.ToLower() };
                
                    using var reader = new StreamReader(fileDescriptor.FileName);
                    using var csv = new CsvReader(reader, csvConfiguration);

                    // The bounds of the file's own day; every row in the file must fall inside
                    // them.
                    var currDate = fileDescriptor.Date.ToDateTime(default(TimeOnly));
                    var nextDate = fileDescriptor.Date.AddDays(1).ToDateTime(default(TimeOnly));

                    var urlDictionary = GetUrlDictionary();
                    var marketplaceDictionary = GetMarketplaceDictionary();
                    var affiliateDictionary = GetAffiliateDictionary();
                    var productNameDictionary = GetProductNameDictionary();
                    var sellerDictionary = GetSellerDictionary();

                    // GetRecords is lazy, so the rows are read while AddRange runs, still inside
                    // the lock and before the reader is disposed. A row outside the file's day
                    // throws FormatException and stops the load, and records from earlier files
                    // stay in targetList. A key missing from its dictionary throws
                    // InvalidOperationException naming the file. A null key gives null, and only
                    // the marketplace is then replaced with an empty string.
                    targetList.AddRange(csv.GetRecords<DatabaseRecord>().Where(x =>
                    {
                        if (x.DateTime < currDate)
                            throw new FormatException($"Неверный формат файла");
                        if (x.DateTime >= nextDate)
                            throw new FormatException($"Неверный формат файла");
                        // Whole files are chosen by date alone, so this trims the rows of the
                        // first and last days to the exact requested times.
                        return x.DateTime >= startDateTime && x.DateTime <= endDateTime;
                    }).Select(x => new EvrenorMinRetailPriceControlRecord(
                        x.SourceFileName,
                        marketplaceDictionary.GetValueOrThrow(x.MarketPlaceKey, $"При чтении {Path.GetFileName(fileDescriptor.FileName)} нарушена целостность БД, файл Dictionary.Marketplace.dat: отсутствует значение для ключа {x.MarketPlaceKey}") 
                        ?? string.Empty,
                        productNameDictionary.GetValueOrThrow(x.ProductNameKey, $"При чтении {Path.GetFileName(fileDescriptor.FileName)} нарушена целостность БД, файл Dictionary.ProductName.dat: отсутствует значение для ключа {x.ProductNameKey}"),
                        x.OfferId,
                        sellerDictionary.GetValueOrThrow(x.SellerKey, $"При чтении {Path.GetFileName(fileDescriptor.FileName)} нарушена целостность БД, файл Dictionary.Seller.dat: отсутствует значение для ключа {x.SellerKey}"),
                        affiliateDictionary.GetValueOrThrow(x.AffiliateKey, $"При чтении {Path.GetFileName(fileDescriptor.FileName)} нарушена целостность БД, файл Dictionary.Affiliate.dat: отсутствует значение для ключа {x.AffiliateKey}"),
                        urlDictionary.GetValueOrThrow(x.UrlKey, $"При чтении {Path.GetFileName(fileDescriptor.FileName)} нарушена целостность БД, файл Dictionary.Url.dat: отсутствует значение для ключа {x.UrlKey}"),
                        x.SellerProductName, 
                        x.MinRetailPrice, 
                        x.SellerPrice, 
                        x.SellerPromoPrice, 
                        x.Deviation, 
                        x.DateTime, 
                        x.IsFictiveTime
                    )).Where(x => whereFunc == null || whereFunc(x)));
                }
            }
        }

        /// <summary>
        /// Replaces the stored records for the span covered by data. Each affected day file is
        /// rewritten from scratch, so stored records inside the earliest-to-latest span of data are
        /// dropped. On the first and last days, only stored records outside that span are kept.
        /// </summary>
        public void MergeToLocalDatabase(IReadOnlyList<EvrenorMinRetailPriceControlRecord> data)
        {
            // Empty input changes nothing; it would also make Min and Max throw.
            if (!data.Any())
                return;

            var minDateTime = data.Min(x => x.DateTime);
            // Fetches what is already stored on the first day before the earliest new record, from
            // the start of that day to one millisecond before the record.
            var minExistsData = EvrenorMinRetailPriceControlExtensions.LoadFromLocalDatabase(this, minDateTime.Date, minDateTime.AddMilliseconds(-1), null);

            var maxDateTime = data.Max(x => x.DateTime); 
            // Fetches what is stored on the last day after the latest new record, up to the day's
            // final millisecond. For example, new data from 10:00 to 14:00 on day D keeps stored
            // rows at 09:00 and 16:00 on D but drops one at 12:00.
            var maxExistsData = EvrenorMinRetailPriceControlExtensions.LoadFromLocalDatabase(this, maxDateTime.AddMilliseconds(1), maxDateTime.Date.Add(new TimeSpan(0, 23, 59, 59, 999)), null);

            if (minExistsData.Any() || maxExistsData.Any())
            {
                // Only rows strictly outside the new span are kept; days strictly between the
                // first and the last are rebuilt from data alone.
                data = minExistsData.Where(x => x.DateTime < minDateTime).Concat(data).Concat(maxExistsData.Where(x => x.DateTime > maxDateTime)).ToArray();
            }
            
            var urlDictionary = GetUrlDictionary();
            var marketplaceDictionary = GetMarketplaceDictionary();
            var affiliateDictionary = GetAffiliateDictionary();
            var productNameDictionary = GetProductNameDictionary();
            var sellerDictionary = GetSellerDictionary();
            
            try
            {
                // Grouping by calendar day matches the one-file-per-day layout that loading relies
                // on.
                foreach (var group in data.GroupBy(x => x.DateTime.Date))
                {
                    var fileName = Path.Combine(DatabaseFolder, FileDescriptor.ToFileName(DateOnly.FromDateTime(group.Key)));
                    FileHelper.EnsureFileDirectoryExists(fileName);

                    using (_readWriteLock.EnterWrite())
                    {
                        // FileMode.Create truncates an existing day file, which is why the rows to
                        // keep were merged in above.
                        using var writer = new StreamWriter(new FileStream(fileName, FileMode.Create));
                        using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false);

                        // Rows are sorted by time. Each string column is replaced with its
                        // dictionary key, adding new keys as needed, and a null URL stays a null
                        // key.
                        csv.WriteRecords(group.OrderBy(x => x.DateTime).Select(x => new DatabaseRecord(
                            x.SourceFileName,
                            marketplaceDictionary.AddValue(x.MarketPlace),
                            productNameDictionary.AddValue(x.ProductName),
                            x.OfferId,
                            sellerDictionary.AddValue(x.Seller),
                            affiliateDictionary.AddValue(x.Affiliate),
                            x.Url == null ? default(int?) : urlDictionary.AddValue(x.Url),
                            x.SellerProductName,
                            x.MinRetailPrice,
                            x.SellerPrice,
                            x.SellerPromoPrice,
                            x.Deviation,
                            x.DateTime,
                            x.IsFictiveTime)));
                    }
                }
            }
            finally
            {
                // Saved in finally, so keys handed out for files already written reach disk even
                // if a later day fails; otherwise loading those files would throw on the missing
                // keys. A dictionary is only written if it gained values.
                urlDictionary.SaveChanges();
                marketplaceDictionary.SaveChanges();
                affiliateDictionary.SaveChanges();
                productNameDictionary.SaveChanges();
                sellerDictionary.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes only the day files; the dictionary files and the dictionaries in memory stay, so
        /// existing keys remain valid for later merges.
        /// </summary>
        public void ClearLocalDatabase()
        {
            var files = GetAllFiles();
            
            foreach (var fileDescriptor in files)
            {
                File.Delete(fileDescriptor.FileName);
            }
        }

        /// <summary>
        /// Saves pending additions for the dictionaries that were created; ones never requested are
        /// skipped.
        /// </summary>
        public void Dispose()
        {
            _urlDictionary?.SaveChanges();
            _marketplaceDictionary?.SaveChanges();
            _affiliateDictionary?.SaveChanges();
            _productNameDictionary?.SaveChanges();
            _sellerDictionary?.SaveChanges();
        }

        /// <summary>
        /// One row of a dictionary file: an integer key and the string it stands for.
        /// </summary>
        class DictionaryValue
        {
            public DictionaryValue(int key, string value)
            {
                Key = key;
                Value = value;
            }
            public int Key { get; }
            public string Value { get; }
        }
        /// <summary>
        /// Maps strings to integer keys and back, loaded from one CSV file and written back whole
        /// by SaveChanges. Keys are never removed or reused while the instance lives.
        /// </summary>
        class TwoWayDictionary
        {
            private readonly string _fileName;
            private readonly Dictionary<int, string> _keyToValue = new();
            private readonly Dictionary<string, int> _valueToKey = new();
            private readonly object _lock = new();
            /// <summary>
            /// Highest key seen so far; new keys continue from it. A file with keys 1 and 3 gives
            /// the next new value key 4, and an empty dictionary starts at 1.
            /// </summary>
            private int _maxKey;
            /// <summary>
            /// Set when AddValue adds a key and cleared after a save.
            /// </summary>
            private bool _isModified;


            public TwoWayDictionary(string fileName)
            {
                _fileName = fileName;
                
                if (File.Exists(fileName))
                {
                    var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
                        { PrepareHeaderForMatch = args => args.Header.ToLower() };

                    using var reader = new StreamReader(fileName);
                    using var csv = new CsvReader(reader, csvConfiguration);

                    // Dictionary.Add throws on a repeated key or a repeated value, so a file with
                    // duplicates cannot be loaded.
                    foreach (var item in csv.GetRecords<DictionaryValue>().ToArray())
                    {
                        _keyToValue.Add(item.Key, item.Value);
                        _valueToKey.Add(item.Value, item.Key);
                        _maxKey = Math.Max(_maxKey, item.Key);
                    }
                }
            }

            /// <summary>
            /// Returns the existing key for a known value, or assigns the next key; null maps to a
            /// null key and is never stored.
            /// </summary>
            public int? AddValue(string value)
            {
                if (value == null)
                    return null;
                
                lock (_lock)
                {
                    if (_valueToKey.TryGetValue(value, out var existsKey))
                        return existsKey;
                    
                    _isModified = true;
                    var newKey = ++_maxKey;
                    _valueToKey.Add(value, newKey);
                    _keyToValue.Add(newKey, value);
                    return newKey;
                }
            }

            public string? GetValueOrDefault(int? key)
            {
                if (key == null)
                    return null;
                
                lock (_keyToValue)
                {
                    return _keyToValue.GetValueOrDefault(key.Value);
                }
            }

            public string? GetValueOrThrow(int? key, string errorMessage)
            {
                if (key == null)
                    return null;
                
                lock (_keyToValue)
                {
                    if (_keyToValue.TryGetValue(key.Value, out var value))
                        return value;
                }
                
                throw new InvalidOperationException(errorMessage);
            }

            /// <summary>
            /// Taken from the value-to-key map, so each string appears once; the order is not
            /// defined.
            /// </summary>
            public string[] GetAllValues()
            {
                lock (_lock)
                {
                    return _valueToKey.Keys.ToArray();
                }
            }

            public void SaveChanges()
            {
                lock (_lock)
                {
                    if (_isModified)
                    {
                        FileHelper.EnsureFileDirectoryExists(_fileName);
                        
                        // Each save rewrites the whole file from the map in memory.
                        using var writer = new StreamWriter(new FileStream(_fileName, FileMode.Create));
                        using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false);

                        csv.WriteRecords(_keyToValue.Select(x => new DictionaryValue(x.Key, x.Value)));
                        _isModified = false;
                    }
                }
            }
        }

        /// <summary>
        /// One row of a day file: strings that repeat across rows are held as dictionary keys,
        /// while prices and deviation are kept as text exactly as given.
        /// </summary>
        class DatabaseRecord
        {
            public DatabaseRecord(
                string sourceFileName, 
                int? marketPlaceKey, 
                int? productNameKey, 
                string offerId,
                int? sellerKey, 
                int? affiliateKey, 
                int? urlKey, 
                string sellerProductName, 
                string minRetailPrice, 
                string sellerPrice, 
                string sellerPromoPrice, 
                string deviation, 
                DateTime dateTime, 
                bool isFictiveTime)
            {
                SourceFileName = sourceFileName;
                MarketPlaceKey = marketPlaceKey;
                ProductNameKey = productNameKey;
                OfferId = offerId;
                SellerKey = sellerKey;
                AffiliateKey = affiliateKey;
                UrlKey = urlKey;
                SellerProductName = sellerProductName;
                MinRetailPrice = minRetailPrice;
                SellerPrice = sellerPrice;
                SellerPromoPrice = sellerPromoPrice;
                Deviation = deviation;
                DateTime = dateTime;
                IsFictiveTime = isFictiveTime;
            }

            public string SourceFileName { get; }
            public int? MarketPlaceKey { get; }
            public int? ProductNameKey { get; }
            public string OfferId { get; }
            public int? SellerKey { get; }
            public int? AffiliateKey { get; }
            public int? UrlKey { get; }
            public string SellerProductName { get; }
            public string MinRetailPrice { get; }
            public string SellerPrice { get; }
            public string SellerPromoPrice { get; }
            public string Deviation { get; }
            public DateTime DateTime { get; }
            public bool IsFictiveTime { get; }
        }

        /// <summary>
        /// Links a day file's path to the date encoded in its name.
        /// </summary>
        class FileDescriptor
        {
            private FileDescriptor(string fileName, DateOnly date)
            {
                FileName = fileName;
                Date = date;
            }
            public string FileName { get; }
            public DateOnly Date { get; }

            public static FileDescriptor? TryCreate(string fileName)
            {
                if (DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(fileName), "yyyyMMdd", out var date))
                    return new FileDescriptor(fileName, date);

                return null;
            }

            /// <summary>
            /// Builds the name as yyyyMMdd plus .csv; TryCreate parses the same pattern back.
            /// </summary>
            public static string ToFileName(DateOnly date)
            {
                return date.ToString("yyyyMMdd") + FileExt;
            }
        }
    }
}
