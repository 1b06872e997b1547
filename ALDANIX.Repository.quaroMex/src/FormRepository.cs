/*
 * Keeps forms and form models in memory and mirrors each one to a file under the Form folder of
 * the cache location, putting client-specific items in a subfolder named by their client code. The
 * constructor loads every .Form and .Model file into two case-insensitive dictionaries, and after
 * that all reads come from memory. Each add, update and remove changes the dictionary and then
 * writes or deletes the matching file, and every file path is checked to stay inside the cache
 * folder. Label and data-request lookups read model fields, and data requests also follow grid
 * views from GridViewRepository and looked-up forms recursively.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using ALDANIX.Business.SupportClasses;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
    public class FormRepository
    {
        /// <summary>
        /// Static, so every instance shares both dictionaries; each construction runs Fetch, which
        /// replaces them with freshly loaded ones.
        /// </summary>
        private static ConcurrentDictionary<string, FormInfo> Records { get; set; }
        private static ConcurrentDictionary<string, FormModelInfo> Models { get; set; }
        /// <summary>
        /// Ends with a directory separator; Fetch searches below it recursively, so client
        /// subfolders are included.
        /// </summary>
        private string FileCacheLocation => Path.Combine(Settings.CacheLocation, RootFolder) + Path.DirectorySeparatorChar;
        public string RootFolder => "Form";

        private EntityManager Entities => SessionManager.GetManager();
        /// <summary>
        /// Resolved from the service provider on every use rather than held from the constructor.
        /// </summary>
        private GridViewRepository GridViews => Services.GetRequiredService<GridViewRepository>();

        private CoreSettings Settings { get; }
        private IServiceProvider Services { get; }

        public FormRepository(CoreSettings settings, IServiceProvider services)
        {
            this.Settings = settings;
            this.Services = services;

            // Loading runs in the constructor, so the dictionaries exist before any public method
            // is called.
            Fetch();
        }

        public IEnumerable<FormInfo> GetAll()
        {
            return Records.Values;
        }
        /// <summary>
        /// Returns null for an unknown key; the lookup ignores case because the dictionary uses
        /// OrdinalIgnoreCase.
        /// </summary>
        public FormInfo Get(string key)
        {
            if (!Records.ContainsKey(key)) return null;
            return Records[key];
        }
        /// <summary>
        /// Returns what FormOnly builds from the stored record, not the record itself.
        /// </summary>
        public FormInfo GetFormOnly(string key)
        {
            if (!Records.ContainsKey(key)) return null;
            return Records[key].FormOnly();
        }
        public FormInfo Add(FormInfo form)
        {
            // A null or empty key gets a new GUID, so every stored form has a key to name its
            // file.
            if (string.IsNullOrEmpty(form.Key))
                form.Key = Guid.NewGuid().ToString();

            form.LastModified = DateTime.UtcNow;
            // The path is built and checked before the dictionary changes, so a key that leads
            // outside the cache folder throws with nothing stored; if the key already exists,
            // TryAdd keeps the old entry in memory but the file is still overwritten with this
            // form.
            string fileName = GetFullPathFileName(form);
            Records.TryAdd(form.Key, form);
            FileCache.DumpToFile(fileName, form);
            return form;
        }
        public FormInfo Update(FormInfo form)
        {
            form.LastModified = DateTime.UtcNow;
            string fileName = GetFullPathFileName(form);

            FormInfo existing;
            // Only a key already in memory is replaced; for an unknown key the file is still
            // written and the form appears in memory after the next load. Passing existing as the
            // comparison value makes TryUpdate succeed only if no other thread replaced that entry
            // in between.
            if (Records.TryGetValue(form.Key, out existing))
            {
                Records.TryUpdate(existing.Key, form, existing);
            }

            FileCache.DumpToFile(fileName, form);

            return form;
        }
        public void Remove(string key)
        {
            FormInfo removedInfo;
            // The dictionary ignores case, so upper-casing the key still finds the entry; the file
            // path comes from the removed record, so its client subfolder is used.
            if (Records.TryRemove(key.ToUpper(), out removedInfo))
            {
                FileCache.DeleteFile(GetFullPathFileName(removedInfo));
            }
        }

        public IEnumerable<FormModelInfo> GetAllModels()
        {
            return Models.Values;
        }
        public FormModelInfo GetModel(string key)
        {
            if (!Models.ContainsKey(key)) return null;
            return Models[key];
        }
        public FormModelInfo AddModel(FormModelInfo model)
        {
            if (string.IsNullOrEmpty(model.Key))
                model.Key = Guid.NewGuid().ToString();

            model.LastModified = DateTime.UtcNow;
            // Same order as Add: the path is checked before the Models dictionary changes, and an
            // existing key keeps its old entry in memory while the file is overwritten.
            string fileName = GetFullPathFileName(model);
            Models.TryAdd(model.Key, model);
            FileCache.DumpToFile(fileName, model);
            return model;
        }
        public FormModelInfo UpdateModel(FormModelInfo model)
        {
            model.LastModified = DateTime.UtcNow;
            string fileName = GetFullPathFileName(model);

            FormModelInfo existing;
            // As in Update, an unknown key only gets its file written and shows up in memory after
            // the next load.
            if (Models.TryGetValue(model.Key, out existing))
            {
                Models.TryUpdate(existing.Key, model, existing);
            }

            FileCache.DumpToFile(fileName, model);
            return model;
        }
        public void RemoveModel(string key)
        {
            FormModelInfo removedInfo;
            if (Models.TryRemove(key.ToUpper(), out removedInfo))
            {
                FileCache.DeleteFile(GetFullPathFileName(removedInfo));
            }
        }

        public ModelFieldInfo GetModelField(string modelKey, string fieldName)
        {
            ModelFieldInfo field;
            // TryGetValue leaves field null when the model has no such field, so null is returned
            // then.
            GetModel(modelKey).FieldsAsDictionary().TryGetValue(fieldName, out field);
            return field;
        }
        /// <summary>
        /// Returns the field's own label unless some setLabel action, on any field of the model,
        /// names this field and has an Or condition that holds for obj; then the first such action
        /// found gives the label. A field the model doesn't have gives back fieldName itself.
        /// </summary>
        public string GetLabel(string modelKey, string fieldName, JObject obj)
        {
            FormModelInfo model = GetModel(modelKey);
            ModelFieldInfo field;
            if (model.FieldsAsDictionary().TryGetValue(fieldName, out field))
            {
                string label = field.Options.Label;

                foreach(KeyValuePair<string, ModelFieldInfo> item in model.FieldsAsDictionary())
                {
                    foreach(ModelFieldAction action in item.Value.FieldsAsList())
                    {
                        if(action.Fields.Contains(fieldName) && action.Type == "setLabel")
                        {
                            // A condition holds when the text of obj's property contains the
                            // condition value, a case-sensitive substring test, and a missing
                            // property becomes an empty string; e.g. field "country", value "UK"
                            // and obj {"country": "UK-North"} match, so the action's value is
                            // returned.
                            foreach(ModelFieldActionOr or in action.Condition.Logic.Or)
                            {
                                string filterField = or.Field;
                                string filterValue = or.Value;
                                string val = Convert.ToString(obj[filterField]);
                                if (val.Contains(filterValue))
                                {
                                    return Convert.ToString(action.Value);
                                }
                            }
                        }
                    }
                }

                return label;
            }
            return fieldName;
        }
        /// <summary>
        /// Gathers data request keys from the fields, from the grid views they look up and,
        /// recursively, from the models of forms they look up. The set removes duplicates. Each
        /// model is read once, so a form that looks itself up, directly or through other forms,
        /// ends.
        /// </summary>
        public List<string> GetModelDataRequests(string modelKey, HashSet<string> readModels = null)
        {
            // One set is passed down every recursive call, so a model read at any depth is skipped
            // everywhere else; it ignores case like the dictionaries.
            readModels ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            readModels.Add(modelKey);
            var model = GetModel(modelKey);

            HashSet<string> items = new HashSet<string>();

            foreach (var v in model.FieldsAsDictionary())
            {
                // A field without DataParams gives a null key and adds nothing.
                string key = v.Value.DataParams?.DataRequestKey;
                if (!string.IsNullOrEmpty(key))
                    items.Add(key);

                string dataviewKey = v.Value?.LookupOptions?.GridId;
                if (!string.IsNullOrEmpty(dataviewKey))
                {
                    var dataView = GridViews.GetGridView(dataviewKey);
                    if (dataView != null)
                    {
                        string dataRequestKey = dataView.DataRequestKey;
                        items.Add(dataRequestKey);
                    }
                }

                string formKey = v.Value?.LookupOptions?.FormId;
                if (!string.IsNullOrEmpty(formKey))
                {
                    var form = GetFormOnly(formKey);
                    // Only the model behind the looked-up form is followed; a form key that isn't
                    // held adds nothing.
                    if (form != null && !readModels.Contains(form.ModelKey))
                    {
                        foreach (string subformKey in GetModelDataRequests(form.ModelKey, readModels))
                        {
                            items.Add(subformKey);
                        }
                    }
                }
            }

            return items.ToList();
        }
        /// <summary>
        /// Parses the form's markup and returns true as soon as a field named question1 through
        /// question35 is found; a form whose only such field is question36 gives false.
        /// </summary>
        public bool HasQuestionFields(string formKey)
        {
            FormParser parser = new FormParser();
            FormInfo form = Get(formKey);
            Dictionary<string, string> fields = parser.GetFields(form.FormString);

            bool hasQtn = false;
            const int noOfQtns = 35;
            for (int i = 1; i <= noOfQtns; i++)
            {
                if(fields.ContainsKey(string.Format("question{0}", i)))
                {
                    hasQtn = true;
                    break;
                }
            }

            return hasQtn;
        }

        private void Fetch()
        {
            #region Form

            // Keys ignore case, so two files whose keys differ only in case collide and TryAdd
            // keeps the first one loaded.
            Records = new ConcurrentDictionary<string, FormInfo>(StringComparer.OrdinalIgnoreCase);

            if (!Directory.Exists(FileCacheLocation))
            {
                Directory.CreateDirectory(FileCacheLocation);
            }

            foreach (string file in Directory.GetFiles(FileCacheLocation, "*.Form", SearchOption.AllDirectories))
            {
                FormInfo r = FileCache.LoadFromFile<FormInfo>(file);

                // The counter restarts at 1 for each file.
                int index = 1;
                if(r.Revisions == null)
                    r.Revisions = new List<FormRevisionInfo>();

                // Numbering runs only when no revision has a number yet (an empty list passes with
                // nothing to number); revisions are then numbered from 1 by Stamp, so stamps t3,
                // t1, t2 give t1 number 1, t2 number 2 and t3 number 3.
                if(r.Revisions.All(x => x.RevisionNumber == 0))
                {
                    r
                        .Revisions
                        .OrderBy(s => s.Stamp)
                        .ToList()
                        .ForEach(r => r.RevisionNumber = index++);
                }

                // The immediate parent folder decides the client: a file directly in Form keeps
                // the ClientCode it was saved with, while Form/ABC/x.Form gets ClientCode "ABC",
                // which is where GetFullPathFileName writes it.
                string folderName = new DirectoryInfo(Path.GetDirectoryName(file)).Name;

                if (folderName.ToLower() != this.RootFolder.ToLower())
                {
                    r.ClientCode = folderName;
                }

                Records.TryAdd(r.Key, r);
            }

            #endregion

            #region Model

            // Models come from the same folder tree, with the same case-insensitive keys and
            // client-folder rule as forms.
            Models = new ConcurrentDictionary<string, FormModelInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in Directory.GetFiles(FileCacheLocation, "*.Model", SearchOption.AllDirectories))
            {
                var r = FileCache.LoadFromFile<FormModelInfo>(file);

                string folderName = new DirectoryInfo(Path.GetDirectoryName(file)).Name;

                if (folderName.ToLower() != this.RootFolder.ToLower())
                {
                    r.ClientCode = folderName;
                }

                Models.TryAdd(r.Key, r);
            }

            #endregion
        }
        /// <summary>
        /// Model files are named {Key}.Model, either in the Form folder or in its ClientCode
        /// subfolder.
        /// </summary>
        private string GetFullPathFileName(FormModelInfo model)
        {
            if (string.IsNullOrEmpty(model.ClientCode)) return EnsureInCacheFolder(Path.Combine(this.FileCacheLocation, $"{model.Key}.Model"));

            return EnsureInCacheFolder(Path.Combine(this.FileCacheLocation, model.ClientCode, $"{model.Key}.Model"));
        }
        private string GetFullPathFileName(FormInfo form)
        {
            if (string.IsNullOrEmpty(form.ClientCode)) return EnsureInCacheFolder(Path.Combine(this.FileCacheLocation, $"{form.Key}.Form"));

            return EnsureInCacheFolder(Path.Combine(this.FileCacheLocation, form.ClientCode, $"{form.Key}.Form"));
        }
        /// <summary>
        /// Path.GetFullPath resolves ".." segments, so a key or client code such as "../x" that
        /// points outside the cache folder throws. The added trailing separator keeps a sibling
        /// folder such as "Form2" from passing the prefix test, and the ordinal comparison is
        /// case-sensitive.
        /// </summary>
        private string EnsureInCacheFolder(string path)
        {
            string basePath = Path.GetFullPath(this.FileCacheLocation);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            if (!Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal))
                throw new ArgumentException("File name is outside the cache folder.");

            return path;
        }
    }
}
