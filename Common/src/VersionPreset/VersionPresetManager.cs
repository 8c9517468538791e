using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Common.VersionPreset
{
    /// <summary>
    /// مدیریت تنظیمات مختص به یک نسخه
    /// </summary>
    public class VersionPresetManager
    {
        public const string FILE_EXTENTIONVIEW = "Json";
        public const string FILE_EXTENTION = ".json";
        DataModel __DataModel;
        List<ErrorMessage> __Errors = new List<ErrorMessage>();
        Type __TargetClassType;

        /// <summary>
        /// خطاها
        /// </summary>
        public List<ErrorMessage> Errors => __Errors;

        /// <summary>
        /// نسخه تنظیمات 
        /// </summary>
        public Version PresetVersion
        {
            get
            {
                if (__DataModel != null)
                    return __DataModel.Version;

                return null;
            }
        }

        /// <summary>
        /// مدیریت تنظیمات مختص به یک نسخه برنامه
        /// </summary>
        /// <param name="version">نسخه تنظیمات</param>
        public VersionPresetManager(Version version, Type targetClassType)
        {
            if (targetClassType == null)
                throw new ArgumentNullException(nameof(targetClassType));

            if (version == null)
                throw new ArgumentNullException(nameof(version));

            __TargetClassType = targetClassType;
            __DataModel = new DataModel() { Version = version };
        }

        /// <summary>
        /// افزودن شیا یجدید به مجموعه تنظیمات نسخه
        /// </summary>
        /// <typeparam name="T">نوع شی</typeparam>
        /// <param name="memberExpression">درخواست مربوط به متغییر گرفتن شی</param>
        public void Add<T>(Expression<Func<T>> memberExpression)
        {
            if (memberExpression == null)
                throw new ArgumentNullException("memberExpression");

            MemberExpression member = (MemberExpression)memberExpression.Body;
            var propertyName = member.Member.Name;
            // The expression is compiled and run to read the current value. Its body must be a
            // plain member access, or the cast above throws.
            AddToDataModel(memberExpression.Compile()(), propertyName);
        }

        /// <summary>
        /// افزودن شیا یجدید به مجموعه تنظیمات نسخه
        /// </summary>
        /// <typeparam name="T">نوع شی</typeparam>
        /// <param name="obj">شی</param>
        /// <param name="propertyName">نام متغییر</param>
        public void Add<T>(T obj, string propertyName)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            AddToDataModel(obj, propertyName);
        }

        /// <summary>
        /// گرفتن شیا از تنظیمات نسخه
        /// </summary>
        /// <typeparam name="T">نوع شی</typeparam>
        /// <param name="propertyName">نام متغییر</param>
        /// <param name="version">نسخه</param>
        /// <returns></returns>
        public DataWithResult<T> Get<T>(string propertyName, Version version)
        {
            if (version == null)
                throw new ArgumentNullException(nameof(version));

            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            return GetFromDataModel<T>(propertyName, version);
        }

        /// <summary>
        /// گرفتن توضیحات متغیر بر اساس نام آن
        /// </summary>
        /// <param name="propertyName">نام متغیر</param>
        /// <returns></returns>
        string GetDescriptionByString(string propertyName) => __DataModel.GetDescriptionOfVariable(propertyName);

        public string GetDescription<T>(Expression<Func<T>> memberExpression)
        {
            if (memberExpression == null)
                throw new ArgumentNullException("memberExpression");

            // Only the member name is taken from the expression. The value is not evaluated.
            MemberExpression member = (MemberExpression)memberExpression.Body;
            var propertyName = member.Member.Name;
            return GetDescriptionByString(propertyName);
        }


        /// <summary>
        /// گرفتن شیا از تنظیمات نسخه
        /// </summary>
        /// <typeparam name="T">نوع شی</typeparam>
        /// <param name="memberExpression">درخواست مربوط به متغییر گرفتن شی</param>
        /// <param name="version">نسخه</param>
        /// <returns></returns>
        public DataWithResult<T> Get<T>(Expression<Func<T>> memberExpression, Version version)
        {
            if (version == null)
                throw new ArgumentNullException(nameof(version));

            if (memberExpression == null)
                throw new ArgumentNullException("memberExpression");

            MemberExpression member = (MemberExpression)memberExpression.Body;
            var propertyName = member.Member.Name;
            return GetFromDataModel<T>(propertyName, version);
        }

        /// <summary>
        /// تنظیم نسخه های تمام متغیر ها
        /// </summary>
        /// <param name="ver">نسخه ها</param>
        public void SetAllVersions(PropertyVersionSets ver)
        {
            if (ver == null)
                throw new ArgumentNullException("ver");

            // The history replaces the one held by the model. It is stored when the model is
            // saved.
            if (__DataModel != null)
                __DataModel.AllVersions = ver;
        }

        /// <summary>
        /// بارگذاری تنظیمات
        /// </summary>
        /// <param name="filePath">مسیر فایل</param>
        /// <param name="programVersion">نسخه فعال برنامه</param>
        /// <param name="history">تاریخچه تنظیمات</param>
        public static VersionPresetManager Load(string filePath, Version programVersion, PropertyVersionSets history)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            if (programVersion == null)
                throw new ArgumentNullException(nameof(programVersion));

            if (history == null)
                throw new ArgumentNullException(nameof(history));

            try
            {
                var model = JsonHelper.DeserializeFromFile<DataModel>(filePath);
                // A file lacking the history, data or version is treated as unusable and gives
                // null, the same as a read or parse failure below.
                if (model.AllVersions == null || model.Data == null || model.Version == null)
                    return null;

                // The manager is created from the file's own version, so PresetVersion reports the
                // release the file was saved with.
                var result = new VersionPresetManager(model.Version, typeof(string));
                result.Load(model);

                // A preset saved by an older release takes the current program's rename history in
                // place of the stored one. Renames made since then can then be followed.
                if (result.PresetVersion < programVersion)
                    result.SetAllVersions(history);

                return result;
            }
            catch
            {
                // Any failure while reading gives null, so callers must check for null before use.
                return null;
            }
        }

        /// <summary>
        /// ذخیره تنظیمات
        /// </summary>
        /// <param name="filePath">مسیر فایل</param>
        public void Save(string filePath, bool testCheck = false)
        {
            // With testCheck set, nothing is written and an empty path is accepted.
            if (string.IsNullOrEmpty(filePath) && !testCheck)
                throw new ArgumentNullException(nameof(filePath));

            if (!testCheck)
                JsonHelper.SerializeToFile(__DataModel, filePath);
        }

        /// <summary>
        /// بررسی سازگاری داده ها
        /// </summary>
        /// <param name="onlyVersionHistory">فقط چک فیلد های مربوط به نسخه</param>
        public void CheckAllCapabilities(bool onlyVersionHistory=false)
        {
            var propertyNames = new List<string>();
            foreach (var item in __TargetClassType.GetProperties())
                propertyNames.Add(item.Name);

            bool hasVersion, isIgnored;
            foreach (var item in propertyNames)
            {
                hasVersion = __DataModel.IsVariebleVersionExist(item);
                isIgnored = __DataModel.IsVariebleVersionIgnored(item);
                // Each property of the target class must be either in the version history or
                // marked ignored, never both and never neither. Unless only the history is
                // checked, a versioned property must also have imported data, and an ignored one
                // must have none.
                if ((hasVersion == isIgnored)
                    || ((!onlyVersionHistory && (!__DataModel.IsDataImported(item) || !hasVersion)) && (!isIgnored || __DataModel.IsDataImported(item))))// error in properties in class and version history
                    throw new Exception("fail copability");
            }
        }

        /// <summary>
        /// بارگذاری داده ها
        /// </summary>
        /// <param name="model">مدل داده</param>
        void Load(DataModel model)
        {
            // The error list is created here, and it is emptied each time a model is loaded.
            __Errors = new List<ErrorMessage>();
            __DataModel = model;
        }

        /// <summary>
        /// اضافه کردن شیا به دیتامدل
        /// </summary>
        /// <typeparam name="T">نوع شیا</typeparam>
        /// <param name="obj">شیا</param>
        /// <param name="propertyName">نام متغییر</param>
        void AddToDataModel<T>(T obj, string propertyName)
        {
            // Values are silently dropped when there is no model.
            if (__DataModel == null)
                return;

            __DataModel.AddData(obj, propertyName);
        }

        /// <summary>
        /// گرفتن شیا از دیتامدل
        /// </summary>
        /// <typeparam name="T">نوع شیا</typeparam>
        /// <param name="propertyName">نام متغییر</param>
        /// <param name="version">ورژن</param>
        /// <returns></returns>
        DataWithResult<T> GetFromDataModel<T>(string propertyName, Version version)
        {
            if (__DataModel == null)
                return new DataWithResult<T>(default(T), false);

            string propertyNameUsedForReadFile = propertyName;
            // The rename lookup is skipped when the requested version equals the file's version.
            // Version compares by value here, so the stored name is used as it is.
            if (version != __DataModel.Version)
                foreach (var item in __DataModel.AllVersions.VersionSets)
                {
                    // Only the first version set that lists the requested name is used. Its
                    // entries give the same setting's name at each release.
                    var entry = item.Set.FirstOrDefault(e => e.PropertyName == propertyName);
                    if (entry != null)
                    {
                        PropertyVersion fileVersionEntry = null;
                        try
                        {
                            Version ver = null;
                            // The entry chosen is the newest one not later than the file's
                            // version. For an older requested version it must also be no earlier
                            // than that version. Example: entries 1.0 "A" and 2.0 "B", file at
                            // 2.0, request 3.0: 2.0 is picked and "B" is read.
                            if (version < __DataModel.Version)
                                ver = item.Set.Where(e => e.Version <= __DataModel.Version && e.Version >= version).Max(e => e.Version);
                            else
                                ver = item.Set.Where(e => e.Version <= __DataModel.Version).Max(e => e.Version);

                            // When no entry falls in the range, Max throws on the empty sequence.
                            // The catch leaves fileVersionEntry null, and the original name is
                            // used for reading.
                            fileVersionEntry = item.Set.FirstOrDefault(x => x.Version == ver);
                        }
                        catch { }

                        if (fileVersionEntry == null)// نسخه فایل داده جهت بارگذاری متغییر مدنظر (نسخه فعال فایل داده) یپدا نشد
                            break;


                        propertyNameUsedForReadFile = fileVersionEntry.PropertyName;

                        break;
                    }
                }

            // Only the first stored item with the resolved name is read. A content that does not
            // deserialize as T is recorded as a type mismatch. It is not passed on as an
            // exception.
            foreach (var item in __DataModel.Data)
                if (item.PropertyName == propertyNameUsedForReadFile)
                {
                    try
                    {
                        var result = JsonHelper.DeserializeFromString<T>(item.Content);
                        return new DataWithResult<T>(result, true);
                    }
                    catch
                    {
                        // Errors are described by the variable's description under the requested
                        // name, not the name resolved from the history.
                        __Errors.Add(new ErrorMessage() { Type = ErrorType.TypeMismatch, Data = __DataModel.GetDescriptionOfVariable(propertyName) });
                        return new DataWithResult<T>(default(T), false);
                    }
                }

            // Reached when no stored item carries the resolved name. The caller gets default(T)
            // with a false result.
            __Errors.Add(new ErrorMessage() { Type = ErrorType.DataNotFound, Data = __DataModel.GetDescriptionOfVariable(propertyName) });
            return new DataWithResult<T>(default(T), false);
        }
    }
}
