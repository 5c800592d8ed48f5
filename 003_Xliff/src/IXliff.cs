/*
 * Declares the COM-visible contract for an in-memory XLIFF translation store. It covers language
 * and study-name accessors, adding and looking up trans-units by id, and reading and writing whole
 * files; the Xliff class implements it as its default COM interface.
 */
using System.Runtime.InteropServices;

namespace Xliff
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CBC01F02-5205-11D1-A694-444553540000")]
    public interface IXliff
    {
        [DispId(6)]
        string GetSourceLanguage();

        [DispId(7)]
        void SetSourceLanguage(string strLanguage);

        [DispId(8)]
        string GetTargetLanguage();

        [DispId(9)]
        void SetTargetLanguage(string strLanguage);

        [DispId(10)]
        string GetStudyName();

        [DispId(11)]
        void SetStudyName(string strStudyName);

        /// <summary>
        /// Returns the ids of all units currently held, in the store's enumeration order.
        /// </summary>
        [DispId(12)]
        string[] GetTransUnitIds();

        [DispId(1)]
        void AddTransUnit(string strTransId, string value);

        [DispId(2)]
        bool TransUnitExists(string strTransId);

        /// <summary>
        /// Returns the two-element source and target text pair stored for the id.
        /// </summary>
        [DispId(3)]
        string[] GetTransUnit(string strTransId);

        [DispId(4)]
        bool Load(string strFileName);

        [DispId(5)]
        void Save(string strFileName);
    }
}
