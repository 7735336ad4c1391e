// Packs update-1.upd from glossary.txt (copied into the shared data folder) and medical.dct (a
// dictionary of direction 131073 with a locale for language 1033) with CUpdateFile.ParseFileList
// and Save. Run from this folder after `bash build.sh`:  csharp pack.csx
// CUpdateFile, SFileInfo and SDictLocaleInfo are internal, so they are reached by reflection.
using System.Reflection;

Assembly obtaRen = Assembly.LoadFrom("../../out/example/ObtaRen.dll");
Type tFileInfo = obtaRen.GetType("ObtaRen.SFileInfo");
Type tLocale = obtaRen.GetType("ObtaRen.SDictLocaleInfo");
Type tUpdateFile = obtaRen.GetType("ObtaRen.CUpdateFile");

Func<Type, object[], object> Fields = (type, arrNameValue) =>
{
    object obj = Activator.CreateInstance(type);
    for (int i = 0; i < arrNameValue.Length; i += 2)
        type.GetField((string)arrNameValue[i]).SetValue(obj, arrNameValue[i + 1]);
    return obj;
};

Array locales = Array.CreateInstance(tLocale, 1);
locales.SetValue(Fields(tLocale, new object[] { "ID", "1033", "Name", "Medical", "Description", "Medical terms", "Copyright", "(c) Example medical glossary" }), 0);
IDictionary files = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), tFileInfo));
files.Add("glossary.txt", Fields(tFileInfo, new object[] { "Direction", "", "LastModified", new DateTime(2026, 12, 1) }));
files.Add("medical.dct", Fields(tFileInfo, new object[] { "Imported", true, "Direction", "131073", "LocaleInf", locales }));

object updateFile = Activator.CreateInstance(tUpdateFile, true);
Console.WriteLine("ParseFileList: {0}", tUpdateFile.GetMethod("ParseFileList").Invoke(updateFile, new object[] { files }));
Console.WriteLine("Save: {0}", tUpdateFile.GetMethod("Save").Invoke(updateFile, new object[] { "update-1.upd" }));
