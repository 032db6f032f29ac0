/*
 * Stores records as JSON files. Each record lives in {Id}.json directly under the data folder in
 * the common application data directory, and an empty marker file of the same name sits in a
 * subfolder named after the record's Type so GetAll can list it. Insert, Update and Upsert stamp
 * timestamps, call SetFile to fill the shared CurrentFile fields, write the JSON and then sync the
 * marker; Delete and GetAll reuse the same fields. Because the paths live in instance fields, each
 * call must finish before another starts on the same instance.
 */
using System.Reflection;
using System.Text.Json;

namespace CloudPrint.Library.Database
{
    internal class DatabaseService : IDisposable
    {
        public string DatabaseLocation { get; set; }
        private string _appDataLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private string _appDataFolderName = Path.Combine("Velvonix", "CloudPrint");
        private string _databaseName= "Data";
        /// <summary>
        /// Path of the main JSON file for the record last passed to SetFile; every method that
        /// reads it calls SetFile first.
        /// </summary>
        private string CurrentFile { get; set; }
        /// <summary>
        /// Marker file for the current record; null when the record has no Type, which makes every
        /// marker step skip.
        /// </summary>
        private string? CurrentFileLink { get; set; }
        private string? CurrentFileLinkPath { get; set; }
        public DatabaseService()
        {
            DatabaseLocation = Path.Combine(_appDataLocation, _appDataFolderName, _databaseName);
            if (!Directory.Exists(DatabaseLocation)) Init();
        }
        private void Init()
        {
            // Directory.CreateDirectory also creates the Velvonix and CloudPrint parents, so one
            // call sets up the whole path.
            Directory.CreateDirectory(Path.Combine(_appDataLocation, _appDataFolderName, _databaseName));
        }
        public void Dispose()
        {

        }
        // Update
        public void Update(IData obj)
        {
            SetModifiedCreated(obj);
            SetFile(obj);
            // Update never creates a record: with no main file nothing is written, and the marker
            // step then removes any leftover marker for this Id.
            if (File.Exists(CurrentFile))
            {
                File.WriteAllText(CurrentFile, Serialize(obj));
            }
            CreateFileLinkIfNotExists();
        }
        private string? Serialize(IData obj)
        {
            // An ExpandoObject used as a dictionary makes JsonSerializer write exactly the chosen
            // properties, keyed by their C# names, which Deserialize later matches back.
            IDictionary<string, object?> jsonConvert = new System.Dynamic.ExpandoObject();
            foreach (var property in obj.GetType().GetProperties())
            {
                // Properties marked [Ignore], such as computed values or plaintext views of
                // secrets, are left out of the file.
                if (property.GetCustomAttribute<Ignore>() != null) continue;
                jsonConvert.Add(property.Name, property.GetValue(obj));
            }
            // Not caught, so a record that cannot be serialized leaves its file as it was.
            return JsonSerializer.Serialize(jsonConvert);
        }
        // Delete
        public void Delete(IData obj)
        {
            SetFile(obj);
            if (File.Exists(CurrentFile))
            {
                try
                {
                    File.Delete(CurrentFile);
                }
                catch (Exception)
                {
                    // If the main file cannot be removed, the marker is kept, so GetAll still
                    // lists the record and the two stay consistent.
                    return;
                }
            }
            // Also reached when the main file was already gone, so a leftover marker is still
            // cleaned up.
            if(CurrentFileLink != null && File.Exists(CurrentFileLink))
            {
                try
                {
                    File.Delete(CurrentFileLink);
                }
                catch (Exception)
                {
                }
            }
        }
        // Get
        public T? Get<T>(Guid id)
        {
            if (File.Exists(Path.Combine(DatabaseLocation, id + ".json")))
            {
                try
                {
                    // Deserialize already turns bad JSON into default; this catch covers read
                    // failures such as a locked file.
                    return Deserialize<T>(File.ReadAllText(Path.Combine(DatabaseLocation, id + ".json")));
                }
                catch (Exception)
                {
                    return default;
                }
            }
            return default;
        }
        // Get All
        public IEnumerable<T> GetAll<T>() where T : class, IData
        {
            // The folder name is the compile-time type name, so only records whose runtime Type
            // equalled T when saved are found.
            var type = typeof(T).Name;
            var returnList = new List<T>();
            if (Directory.Exists(Path.Combine(DatabaseLocation, type)))
            {
                // Iterates marker files; each name is mapped to the main file with the same name
                // one level up.
                foreach (var fileName in Directory.GetFiles(Path.Combine(DatabaseLocation, type), "*.json"))
                {
                    try
                    {
                        string file = Path.Combine(DatabaseLocation, Path.GetFileName(fileName));
                        if(File.Exists(file))
                        {
                            var obj = Deserialize<T>(File.ReadAllText(file));
                            // A null result (unreadable or literal null JSON) is skipped and its
                            // marker is kept.
                            if (obj != null)
                            {
                                // Paths are rebuilt from the deserialized Id; if that Id has no
                                // main file, Delete clears that Id's marker and the record is left
                                // out.
                                SetFile(obj);
                                if (File.Exists(CurrentFile))
                                {
                                    returnList.Add(obj);
                                }
                                else
                                {
                                    Delete(obj);
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // A marker with no matching main file is an orphan and is removed.
                                File.Delete(fileName);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            return returnList;
        }
        // Insert
        public void Insert(IData obj)
        {
            SetNewId(obj);
            SetModifiedCreated(obj);
            SetFile(obj);
            if (!File.Exists(CurrentFile))
            {
                // Insert never overwrites; if a file already exists for this Id, only the Id and
                // timestamps on the object change.
                File.WriteAllText(CurrentFile, Serialize(obj));
            }
            CreateFileLinkIfNotExists();
        }
        // Upsert
        public void Upsert(IData obj)
        {
            SetNewId(obj);
            SetModifiedCreated(obj);
            SetFile(obj);
            // Unlike Insert and Update, the file is written whether or not it already exists.
            File.WriteAllText(CurrentFile, Serialize(obj));
            CreateFileLinkIfNotExists();
        }
        // Serialize
        private T? Deserialize<T>(string json)
        {
            try
            {
                // Property names are matched case-sensitively, the same way Serialize wrote them.
                return JsonSerializer.Deserialize<T>(json);
            }
            catch
            {
                return default;
            }
        }
        // Helpers
        private void CreateFileLinkIfNotExists()
        {
            // The type folder must exist before File.Create can make a marker inside it.
            if(CurrentFileLinkPath != null && !Directory.Exists(CurrentFileLinkPath))
            {
                Directory.CreateDirectory(CurrentFileLinkPath);
            }
            if(File.Exists(CurrentFile))
            {
                if (CurrentFileLink != null && !File.Exists(CurrentFileLink))
                {
                    try
                    {
                        // Dispose closes the handle at once, leaving an empty file that only marks
                        // membership.
                        File.Create(CurrentFileLink).Dispose();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            else
            {
                // No main file means the record is gone, so a leftover marker is removed;
                // File.Exists returns false for a null path.
                if (File.Exists(CurrentFileLink))
                {
                    try
                    {
                        File.Delete(CurrentFileLink);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        private void SetFile(IData obj)
        {
            // Example: a Printer with Id g gives Data/g.json and, through Type, the marker
            // Data/Printer/g.json.
            CurrentFile = Path.Combine(DatabaseLocation, obj.Id.ToString() + ".json");
            if (obj.Type != null)
            {
                CurrentFileLinkPath = Path.Combine(DatabaseLocation, obj.Type);
                CurrentFileLink = Path.Combine(DatabaseLocation, obj.Type, obj.Id.ToString() + ".json");
            }
            else
            {
                CurrentFileLink = null;
            }
        }
        private void SetNewId(IData obj)
        {
            // Draws a new Guid on each pass until the Id is non-empty and the existence check
            // finds nothing; a preset Id that passes the check is kept unchanged.
            while (obj.Id == Guid.Empty || File.Exists(DatabaseLocation + obj.Id.ToString() + ".json"))
            {
                obj.Id = Guid.NewGuid();
            }
        }
        private void SetModifiedCreated(IData obj)
        {
            // DateTime.MinValue is the default of an unset DateTime, so Created is stamped once on
            // first save and kept afterwards, while Modified is stamped on every save, both in
            // UTC.
            if (obj.Created == DateTime.MinValue) obj.Created = DateTime.UtcNow;
            obj.Modified = DateTime.UtcNow;
        }
    }
}
