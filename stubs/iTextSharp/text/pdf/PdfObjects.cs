// Stands in for iTextSharp 5.5: the PDF objects the project builds and reads (PdfName,
// PdfDictionary, PdfSignature, PdfString, PdfDate, PdfArray, PdfDeveloperExtension, ByteBuffer),
// each a thin wrapper handing on to the same type of iTextSharp.LGPLv2.Core.
extern alias lgpl;
using System.IO;
using LP = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public abstract class PdfObject
    {
        internal readonly LP.PdfObject Inner;

        internal PdfObject(LP.PdfObject inner) { Inner = inner; }
    }

    public class PdfName : PdfObject
    {
        public static readonly PdfName ADOBE_PPKLITE = new PdfName(LP.PdfName.AdobePpklite);
        public static readonly PdfName ADBE_PKCS7_DETACHED = new PdfName(LP.PdfName.AdbePkcs7Detached);
        public static readonly PdfName ETSI_CADES_DETACHED = new PdfName(LP.PdfName.EtsiCadesDetached);
        public static readonly PdfName CONTENTS = new PdfName(LP.PdfName.Contents);
        public static readonly PdfName BYTERANGE = new PdfName(LP.PdfName.Byterange);

        /// <summary>
        /// There is no public constructor from a string, unlike 5.5's PdfName(string), so a caller
        /// gets names from the fields above.
        /// </summary>
        internal PdfName(LP.PdfName inner) : base(inner) { }

        public override bool Equals(object obj)
        {
            PdfName other = obj as PdfName;
            return other != null && Inner.Equals(other.Inner);
        }

        public override int GetHashCode() { return Inner.GetHashCode(); }
    }

    /// <summary>
    /// Only Put and GetAsArray are offered, far fewer accessors than 5.5's PdfDictionary has.
    /// </summary>
    public class PdfDictionary : PdfObject
    {
        public PdfDictionary() : this(new LP.PdfDictionary()) { }
        internal PdfDictionary(LP.PdfDictionary inner) : base(inner) { }

        internal LP.PdfDictionary Dict { get { return (LP.PdfDictionary)Inner; } }

        public void Put(PdfName key, PdfObject value) { Dict.Put((LP.PdfName)key.Inner, value.Inner); }

        public PdfArray GetAsArray(PdfName key)
        {
            LP.PdfArray a = Dict.GetAsArray((LP.PdfName)key.Inner);
            return a == null ? null : new PdfArray(a);
        }
    }

    public class PdfSignature : PdfDictionary
    {
        public PdfSignature(PdfName filter, PdfName subFilter)
            : base(new LP.PdfSignature((LP.PdfName)filter.Inner, (LP.PdfName)subFilter.Inner)) { }

        private LP.PdfSignature Sig { get { return (LP.PdfSignature)Inner; } }

        // As in 5.5, a null value leaves the entry out.
        public string Reason { set { if (value != null) Sig.Reason = value; } }
        public string Location { set { if (value != null) Sig.Location = value; } }
        public string Contact { set { if (value != null) Sig.Contact = value; } }
        public PdfDate Date { set { Sig.Date = (LP.PdfDate)value.Inner; } }

        /// <summary>Written here (the package's PdfSignature lacks it): /Prop_Build /App /Name.</summary>
        public string SignatureCreator
        {
            set
            {
                if (value == null) return;
                LP.PdfDictionary app = new LP.PdfDictionary();
                app.Put(LP.PdfName.Name, new LP.PdfName(value));
                LP.PdfDictionary build = new LP.PdfDictionary();
                build.Put(new LP.PdfName("App"), app);
                Sig.Put(new LP.PdfName("Prop_Build"), build);
            }
        }
    }

    public class PdfString : PdfObject
    {
        public PdfString(byte[] bytes) : base(new LP.PdfString(bytes)) { }
        internal PdfString(LP.PdfString inner) : base(inner) { }

        public PdfString SetHexWriting(bool hexWriting)
        {
            ((LP.PdfString)Inner).SetHexWriting(hexWriting);
            return this;
        }
    }

    public class PdfDate : PdfString
    {
        public PdfDate(System.DateTime d) : base(new LP.PdfDate(d)) { }
    }

    public class PdfArray : PdfObject
    {
        /// <summary>
        /// The constructor is internal, unlike 5.5's public PdfArray constructors, so a caller
        /// cannot build an array and gets one from GetAsArray.
        /// </summary>
        internal PdfArray(LP.PdfArray inner) : base(inner) { }

        public int Size { get { return ((LP.PdfArray)Inner).Size; } }

        /// <summary>Written here: the numbers of the array as longs.</summary>
        public long[] AsLongArray()
        {
            LP.PdfArray a = (LP.PdfArray)Inner;
            long[] result = new long[a.Size];
            for (int i = 0; i < result.Length; i++) result[i] = a.GetAsNumber(i).LongValue;
            return result;
        }
    }

    public class PdfDeveloperExtension
    {
        public static readonly PdfDeveloperExtension ESIC_1_7_EXTENSIONLEVEL2 =
            new PdfDeveloperExtension(LP.PdfDeveloperExtension.Esic17Extensionlevel2);

        internal readonly LP.PdfDeveloperExtension Inner;

        private PdfDeveloperExtension(LP.PdfDeveloperExtension inner) { Inner = inner; }
    }

    /// <summary>
    /// Only AppendHex, Append of a single byte and WriteTo are offered, a small part of 5.5's
    /// ByteBuffer.
    /// </summary>
    public class ByteBuffer
    {
        private readonly LP.ByteBuffer inner;

        public ByteBuffer(int size) { inner = new LP.ByteBuffer(size); }

        public ByteBuffer AppendHex(byte b) { inner.AppendHex(b); return this; }
        public ByteBuffer Append(byte b) { inner.Append(b); return this; }
        public void WriteTo(Stream str) { inner.WriteTo(str); }
    }
}
