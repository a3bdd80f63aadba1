/*
 * Signs PDF files with a key held by a remote service: it places a visible signature box on a
 * page, hashes the document, sends the CMS authenticated attributes to an MSSP_Signature or
 * APSignature signer, and embeds the returned signature. SignApprove, Initial and SignLoc run
 * their steps in a fixed order. They check the input properties, then call CheckMSSPproperties,
 * which builds the MSSP client and fetches the signer certificate by phone. CheckSignerCert then
 * validates that certificate and stores its chain, and a location step sets the page and box
 * fields that SignPDF reads. CalculateVC and SignFinal split signing in two: the first writes a
 * temp PDF with an empty signature and returns digests and a validation code, and the second signs
 * the stored bytes and writes the hex signature into the reserved gap. PreviewSignature draws the
 * box with sample text and a blank signature, and every path lays out the box through
 * SetSigPosition or, when FontSize is nonzero, SetSigPositionWithFontSize.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using iTextSharp.text;
using iTextSharp.text.io;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Common;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;



namespace MPKICrypto
{
    /// <summary>
    /// Holds one signing job. Paths, signer settings and box layout are set through properties,
    /// while the chain, the MSSP client and the box position are filled by the check and location
    /// steps and read later by SignPDF, SketchSignature or CalculateVC. One instance therefore
    /// carries state from step to step, and a second call reuses what the first left behind, such
    /// as a fetched certificate.
    /// </summary>
    public class PdfSigner
    {
        /// <summary>
        /// Inset, in PDF user-space units, between the box edge and the image or text rectangles
        /// built by the layout methods; when no image is drawn, a 180-wide box gets a text column
        /// from 0.5 to 179.5.
        /// </summary>
        private const float SigMargin = 0.5f;
        /// <summary>
        /// Leading given to the image columns; the image's vertical place comes from the Chunk
        /// offsets and paragraph leading instead.
        /// </summary>
        private const float NoLeading = 0f;
        /// <summary>
        /// Hash name used for every digest here: the external signers, the TSA client, the
        /// range-stream digest and PdfPKCS7. CalculateVC and SignFinal both read it, so a
        /// ValidationInfo made under one value cannot be finished under another.
        /// </summary>
        private const string DefaultHashAlgorithm = "SHA256";
        /// <summary>
        /// Number of characters asked of MSSP_Signature.calculateVC for the code that CalculateVC
        /// returns.
        /// </summary>
        private const int ValidationCodeLength = 6;

        /// <summary>
        /// Stores the paths, phone and optional signer name, then validates the license last, so a
        /// failed license check makes construction itself throw. TsaUrl starts null, so no
        /// timestamp is requested until a caller sets it.
        /// </summary>
        public PdfSigner(string inputPdf, string ouputPdf, string phone, string signerName = "")
        {
            // Custom date formats take the '/' separator from the current culture, so en-US makes
            // the dd/MM/yyyy signing date print with a literal slash; the change stays on the
            // calling thread after the constructor returns and affects any other formatting done
            // on it.
            System.Globalization.CultureInfo en_US = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = en_US;
            System.Threading.Thread.CurrentThread.CurrentUICulture = en_US;
            this.InputPdf = inputPdf;
            this.OutputPdf = ouputPdf;
            this.Phone = phone;
            this.SignerName = signerName;
            this.TsaUrl = null;
            CheckLicense();
        }

        // Properties
        private string pdfInputPath;
        /// <summary>
        /// Source document: checked by IsPDF, searched for anchor text by the location methods,
        /// opened by PdfReader when signing, and recorded as FileName in the ValidationInfo from
        /// CalculateVC.
        /// </summary>
        public string InputPdf
        {
            get { return pdfInputPath; }
            set { pdfInputPath = value; }
        }

        private string pdfOutputPath; 
        /// <summary>
        /// Destination of every write. FileMode.Create truncates an existing file, and on failure
        /// the signing methods try to delete whatever is at this path; in CalculateVC it becomes
        /// the temporary file that SignFinal later reads.
        /// </summary>
        public string OutputPdf
        {
            get { return pdfOutputPath; }
            set { pdfOutputPath = value; }
        }

        private X509Certificate2 signerCert;
        /// <summary>
        /// Signer certificate. When left null, CheckMSSPproperties fetches it by phone and keeps it
        /// here, so later calls on the same instance reuse it and do not fetch again, even if Phone
        /// changes.
        /// </summary>
        public X509Certificate2 Cert
        {
            get { return signerCert; }
            set { signerCert = value; }
        }

        /// <summary>
        /// Set only by CheckSignerCert from CertChecker.Chain and embedded by SignPDF through
        /// SignExternalPdf, which uses its first entry as the signing certificate; it stays null
        /// until CheckSignerCert has run.
        /// </summary>
        private X509Certificate[] chain;    // certificate chain of the signer

        /// <summary>
        /// MSSP client built by CheckMSSPproperties in MSSP mode; SignPDF and SignFinal build one
        /// from APCertPath and APCertPassword only when it is still null.
        /// </summary>
        private MSSP_API mssp;

        /// <summary>
        /// Lower-left corner of the box in page coordinates. calcSigApproveLoc, CalcInitialLoc and
        /// SignLoc write these; SignPDF, SketchSignature and CalculateVC build the box from them
        /// together with the width and height fields.
        /// </summary>
        private int intSigPositionX;    // SIG lower-left X
        private int intSigPositionY;    // SIG lower-left Y

        /// <summary>
        /// Per-instance lock around reading the input and writing the output, so two signing calls
        /// on the same object do not write the file at once; other instances are not blocked by it.
        /// </summary>
        private object sync_instance = new object();

        private string strTsaUrl;
        /// <summary>
        /// Timestamp authority address. When non-empty, SignPDF and SignFinal build a
        /// TSAClientBouncyCastle with a 4096-byte token estimate; SignExternalPdf then reserves
        /// 4192 more bytes for the token, and CalculateVC reserves 4096 more.
        /// </summary>
        public string TsaUrl
        {
            get { return strTsaUrl; }
            set { strTsaUrl = value; }
        }

        private System.Drawing.Image imgSig;
        /// <summary>
        /// Image for the graphic rendering modes, turned into an iText image using its own
        /// RawFormat. CheckProperties, PreviewSignature and CalculateVC reject a null image unless
        /// the mode is DESCRIPTION or NAME_AND_DESCRIPTION.
        /// </summary>
        public System.Drawing.Image SignatureImage
        {
            get { return imgSig; }
            set { imgSig = value; }
        }

        private iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode sigAppearance = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;  // Appearance of SIG
        /// <summary>
        /// Copied into the signature appearance. It decides whether the layout methods split the
        /// box between image and text, fill it with the image, or fill it with text.
        /// </summary>
        public iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode SignatureAppearance
        {
            get { return sigAppearance; }
            set { sigAppearance = value; }
        }

        private bool blnShowLabel = true;   // flag for show label or not
        /// <summary>
        /// Chooses between the captioned and bare-value layouts in GetSignerInfo and
        /// GetSampleSignerInfo; ShowEmail, ShowOrg and ShowDate then drop single lines from either
        /// layout.
        /// </summary>
        public bool ShowLabel
        {
            get { return blnShowLabel; }
            set { blnShowLabel = value; }
        }

        private bool blnShowEmail = true;   // flag for show email or not
        public bool ShowEmail
        {
            get { return blnShowEmail; }
            set { blnShowEmail = value; }
        }

        private bool blnShowOrg = true;     // fla for show organization or not
        public bool ShowOrg
        {
            get { return blnShowOrg; }
            set { blnShowOrg = value; }
        }

        private bool blnShowDate = true;   // flag for show signing date or not
        public bool ShowDate
        {
            get { return blnShowDate; }
            set { blnShowDate = value; }
        }

        private string strReason;
        public string Reason
        {
            get { return strReason; }
            set { strReason = value; }
        }
 
        private int intFontSize = 0;    // SIG Font size
        /// <summary>
        /// 0 lets SetSigPosition fit the text to the box; any other value is used as the point size
        /// by SetSigPositionWithFontSize.
        /// </summary>
        public int FontSize
        {
            get { return intFontSize; }
            set { intFontSize = value; }    
        }

        private int intFontStyle = 0;   // SIG Font Style 
        /// <summary>
        /// 0 gives a normal font; any other value gives iText style 2, italic, in both the fitted
        /// and the fixed-size paths.
        /// </summary>
        public int FontStyle
        {
            get { return intFontStyle; }
            set { intFontStyle = value; }
        }

        private bool blnMSSPMode = false;       // True - when user allows signing via the MSSP server
        /// <summary>
        /// Picks the signing path. True uses MSSP_API and MSSP_Signature and requires APID, APPWD
        /// and an AP certificate or certificate file; false fetches the certificate through AP_API
        /// and signs with APSignature.
        /// </summary>
        public bool MSSPMode
        {
            get { return blnMSSPMode; }
            set { blnMSSPMode = value; }
        }

        private string strPhone;
        /// <summary>
        /// Key for fetching the certificate, and passed to every external signer. CheckProperties,
        /// CalculateVC and SignFinal refuse an empty value.
        /// </summary>
        public string Phone
        {
            get { return strPhone; }
            set { strPhone = value; }
        }

        private string strMessageToBeDisplayed = "";
        /// <summary>
        /// Text handed to MSSP_Signature or APSignature with each signing request. CheckProperties
        /// and SignFinal refuse an empty value; CalculateVC does not check it.
        /// </summary>
        public string MessageToBeDisplayed
        {
            get { return strMessageToBeDisplayed; }
            set { strMessageToBeDisplayed = value; }
        }

        private string strSignerName = "";
        /// <summary>
        /// Text that calcSigApproveLoc searches for in the document to anchor the approval box; it
        /// is required there.
        /// </summary>
        public string SignerName
        {
            get { return strSignerName; }
            set { strSignerName = value; }
        }

        private string strAPCertPath = "";
        /// <summary>
        /// File and password used to build MSSP_API when APCertificate is null; both must be
        /// non-empty in that case.
        /// </summary>
        public string APCertPath
        {
            get { return strAPCertPath; }
            set { strAPCertPath = value; }
        }

        private string strAPCertPassword = "";
        public string APCertPassword
        {
            get { return strAPCertPassword; }
            set { strAPCertPassword = value; }
        }

        private X509Certificate2 apCert;
        /// <summary>
        /// When set, CheckMSSPproperties builds MSSP_API from this certificate and ignores
        /// APCertPath and APCertPassword.
        /// </summary>
        public X509Certificate2 APCertificate
        {
            get { return apCert; }
            set { apCert = value; }
        }

        private string strAPID = "";
        /// <summary>
        /// Partner credentials passed to every MSSP_API constructor; required in MSSP mode.
        /// </summary>
        public string APID
        {
            get { return strAPID; }
            set { strAPID = value; }
        }

        private string strAPPWD = "";
        public string APPWD
        {
            get { return strAPPWD; }
            set { strAPPWD = value; }
        }

        private bool blnAllowOnlineCheckingCert = true;
        /// <summary>
        /// Copied to CertChecker.OnlineCheckingAllowed before each certificate check.
        /// </summary>
        public bool AllowOnlineCheckingCert
        {
            get { return blnAllowOnlineCheckingCert; }
            set { blnAllowOnlineCheckingCert = value; }
        }

        private bool blnAllowCheckingCertViaOCSP = true;
        /// <summary>
        /// Copied to CertChecker.CheckingViaOcsp before each certificate check.
        /// </summary>
        public bool AllowCheckingCertViaOCSP
        {
            get { return blnAllowCheckingCertViaOCSP; }
            set { blnAllowCheckingCertViaOCSP = value; }
        }


        /// <summary>
        /// The page defaults to 1 and is overwritten by every location method. SignLoc also
        /// overwrites the width and height, which then persist for later calls on the instance.
        /// </summary>
        private int intSigPage = 1;     // SIG Page
        private int intSigWidth = 180;    // SIG Width
        private int intSigHeight = 100;   // SIG Height

        public int SignatureWidth
        {
            get { return intSigWidth; }
            set { intSigWidth = value; }
        }

        public int SignatureHeight
        {
            get { return intSigHeight; }
            set { intSigHeight = value; }
        }

        /// <summary>
        /// Static lock, so certificate checks from all instances in the process run one at a time,
        /// unlike sync_instance, which only serializes work on one object.
        /// </summary>
        private static readonly object sync_process = new object();

        private DateTime AskTSA(ITSAClient tsc)
        {
            if (tsc == null) return DateTime.Now;
            DateTime ret = new DateTime();
            try
            {
                byte[] imprint = new byte[32];
                Random rnd = new Random();
                rnd.NextBytes(imprint);
                TimeStampToken token = new TimeStampToken(new CmsSignedData(tsc.GetTimeStampToken(imprint)));
                ret = token.TimeStampInfo.GenTime;
                ret = ret.ToLocalTime();
            }
            catch (Exception ex)
            {
                LogUtil.Error(ex);
                throw new Exception("Không truy vấn được TSA Token", ex);
            }
            return ret;
        }

        /// <summary>
        /// The date shown is the given signing time when one is passed, otherwise the local time now
        /// in dd/MM/yyyy HH:mm:ss. Without labels the given time is ignored and the current time is
        /// always used.
        /// </summary>
        private string GetSignerInfo(string strSigningTime = "")
        {
            // Requires signerCert. The name, e-mail and unit come from the certificate subject
            // through CertInfo, not from SignerName.
            CertInfo cert = new CertInfo(signerCert);
            StringBuilder sb = new StringBuilder();
            string name = cert.CommonName;
            string email = cert.Email;
            // Unit and organization are joined with a slash when a unit exists: OU = X and O = Y
            // give X/Y, while an empty OU leaves only Y.
            string organization = string.IsNullOrEmpty(cert.OU) ? cert.O : cert.OU + "/" + cert.O;
            string signingTime = !string.IsNullOrEmpty(strSigningTime) ? strSigningTime : DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            if (blnShowLabel)
            {
                // Captioned text starts with a line break, so its first visible line sits one line
                // down inside the text column.
                sb.Append("\nKý bởi: " + name);
                if (blnShowEmail && !string.IsNullOrEmpty(email))
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("    E-mail: ");
                    sb.Append(email);
                }
                // Unlike the e-mail, the organization line is added whenever ShowOrg is true, even
                // if the value is empty, which leaves a caption with nothing after it.
                if (blnShowOrg)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("    Bộ phận: ");
                    sb.Append(organization);
                }
                if (blnShowDate)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("    Ngày giờ ký: ");
                    sb.Append(signingTime);
                }
            }
            else
            {
                // The bare-value layout starts directly with the name, with no leading break, so
                // it sits one line higher than the captioned layout.
                sb.Append(name);
                if (blnShowEmail)
                {
                    if (!string.IsNullOrEmpty(email))
                    {
                        sb.Append(Environment.NewLine);
                        sb.Append(email);
                    }
                }                
                if (blnShowOrg)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(organization);
                }
                if (blnShowDate)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                }
            }
            return sb.ToString();
        }        

        /// <summary>
        /// Builds the same layouts as GetSignerInfo from fixed sample values instead of a
        /// certificate, so SketchSignature can show the box before any certificate is fetched; it
        /// reads the same Show flags.
        /// </summary>
        private string GetSampleSignerInfo(string strSigningTime="")
        {            
            StringBuilder sb = new StringBuilder();
            string name = "Nguyễn Văn A";
            string email = "anv@norlelio.example";
            string organization = "NORLELIO-DRAVOFEN-Ban 1";
            string signingTime = !string.IsNullOrEmpty(strSigningTime) ? strSigningTime : DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            if (blnShowLabel)
            {
                sb.Append("\nKý bởi: " + name);
                if (blnShowEmail && !string.IsNullOrEmpty(email))
                {
                    if (!string.IsNullOrEmpty(email))
                    {
                        sb.Append(Environment.NewLine);
                        sb.Append("    E-mail: ");
                        sb.Append(email);
                    }
                }
                if (blnShowOrg)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("    Bộ phận: ");
                    sb.Append(organization);
                }
                if (blnShowDate)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("    Ngày giờ ký: ");
                    sb.Append(signingTime);
                }
            }
            else
            {
                sb.Append(name);
                if (blnShowEmail)
                {
                    if (!string.IsNullOrEmpty(email))
                    {
                        sb.Append(Environment.NewLine);
                        sb.Append(email);
                    }
                }
                if (blnShowOrg)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(organization);
                }
                if (blnShowDate)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Draws layer 2 of the appearance with a text size fitted to the box. It first works out
        /// rectangles in box-local coordinates, r2 for the image and r1 for the text, then draws
        /// the image column and finally the text column. The rotation argument counts quarter turns
        /// from 0 to 3. The graphic branches read sig.SignatureGraphic, which the callers' checks
        /// require for the graphic modes. The text branch needs Layer2Text and Layer2Font set
        /// beforehand.
        /// </summary>
        private void SetSigPosition(PdfSignatureAppearance sig, iTextSharp.text.Rectangle rect, int rotation)
        {
            iTextSharp.text.Rectangle r1 = null;
            iTextSharp.text.Rectangle r2 = null;
            float width = rect.Width;
            float height = rect.Height;
            iTextSharp.awt.geom.AffineTransform transformation = new iTextSharp.awt.geom.AffineTransform();
            // Quarter turns 1 and 3 lay the box on its side, so the layout works in swapped
            // dimensions, and each transform adds a shift of rect.Width or rect.Height that brings
            // the turned content back inside the box. Example: a 180 by 100 box with rotation 1 is
            // laid out as a frame 100 wide and 180 high.
            if (rotation == 1)
            {
                width = rect.Height;
                height = rect.Width;
                transformation = new iTextSharp.awt.geom.AffineTransform( 0, 1, -1, 0, rect.Width, 0);
            }
            else if (rotation == 2)
            {
                transformation = new iTextSharp.awt.geom.AffineTransform(-1, 0, 0, -1, rect.Width, rect.Height);
            }
            else if (rotation == 3)
            {
                width = rect.Height;
                height = rect.Width;
                transformation = new iTextSharp.awt.geom.AffineTransform(0, -1, 1, 0, 0, rect.Height);
            }
            // Image-and-text layout: a wide box puts the image in the left half and the text in
            // the right half. For 180 by 100, r2 = (2.5, 2.5, 87.5, 97.5) and r1 = (90.25, 0.5,
            // 179.75, 99.5).
            if (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION || 
                (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION && sig.SignatureGraphic != null))
            {
                r2 = new iTextSharp.text.Rectangle(2.5f, 2.5f, width / 2 - 2.5f, height - 2.5f);
                r1 = new iTextSharp.text.Rectangle(width / 2 + 0.25f, SigMargin, width - 0.25f, height - SigMargin);
                // A box taller than it is wide stacks them instead, with the image in the top half
                // and the text in the bottom half, each the full width less SigMargin.
                if (height > width)
                {
                    r2 = new iTextSharp.text.Rectangle(SigMargin, height / 2, width - SigMargin, height);
                    r1 = new iTextSharp.text.Rectangle(SigMargin, SigMargin, width - SigMargin, height / 2 - SigMargin);
                }
            }
            else if (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                // Image only: the image area is the whole box less SigMargin on every side.
                r2 = new iTextSharp.text.Rectangle(SigMargin, SigMargin, width - SigMargin, height - SigMargin);
            }
            else
            {
                // Text only, for DESCRIPTION and any other remaining mode: the text gets the whole
                // box less SigMargin.
                r1 = new iTextSharp.text.Rectangle(SigMargin, SigMargin, width - SigMargin, height - SigMargin);                
            }
            
            // Layer 2 holds the visible image and text. The rotation transform is applied to it
            // once, before anything is drawn, so every later coordinate is in the turned frame.
            PdfTemplate n2 = sig.GetLayer(2);
            if (rotation != 0) n2.Transform(transformation);
            if (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION)
            {
                iTextSharp.text.pdf.ColumnText ct2 = new iTextSharp.text.pdf.ColumnText(n2);
                ct2.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;    
                ct2.SetSimpleColumn(r2.Left, r2.Bottom, r2.Right, r2.Top, NoLeading, Element.ALIGN_MIDDLE);
                iTextSharp.text.Image img = sig.SignatureGraphic;
                // ScaleToFit keeps the aspect ratio, so one side of r2 is usually left partly
                // unused; the lines below reuse that slack.
                img.ScaleToFit(r2.Width, r2.Height);
                Paragraph imgParagraph = new Paragraph();
                // Vertical offset of the image chunk. For r2 95 high and an image scaled to 50
                // high: -50 + 15 = -35, then -35 - (95 - 50) / 2 = -57.5.
                float imgY = - img.ScaledHeight+15;
                imgY = imgY - ((r2.Height - img.ScaledHeight)/2);
                if (height > width)
                {
                    // In the stacked layout the text area grows upward by the image's unused
                    // height: with r2 50 high and an image 30 high, the top of r1 rises by 20.
                    r1 = new iTextSharp.text.Rectangle(SigMargin, SigMargin, width - SigMargin, height / 2 - SigMargin + (r2.Height - img.ScaledHeight));
                    imgParagraph.Add(new Chunk(img, SigMargin, - img.ScaledHeight+15, false));
                }
                else
                {
                    // In the side-by-side layout the text column starts further left by the
                    // image's unused width. For a 180-wide box, r2 is 85 wide, so an image scaled
                    // to 60 wide gives r1 starting at 90 + 2 - 25 = 67.
                    r1 = new iTextSharp.text.Rectangle((width / 2)+ 2 - (r2.Width - img.ScaledWidth), 2.5f, width - SigMargin, height - SigMargin);
                    imgParagraph.Add(new Chunk(img, SigMargin, imgY, false));
                }  
                ct2.AddElement(imgParagraph);
                ct2.Go();
            }
            else if (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                iTextSharp.text.pdf.ColumnText ct2 = new iTextSharp.text.pdf.ColumnText(n2);
                ct2.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                ct2.SetSimpleColumn(r2.Left, r2.Bottom, r2.Right, r2.Top, NoLeading, Element.ALIGN_MIDDLE);

                iTextSharp.text.Image img = sig.SignatureGraphic;
                img.ScaleToFit(r2.Width, r2.Height);
                // Paragraph leading equals r2's height, and the chunk offsets centre the image in
                // r2: for r2 179 by 99 and an image scaled to 132 by 99, imgX = 23.5 and imgY = 0.
                Paragraph imgParagraph = new Paragraph(r2.Height);
                float imgX = (r2.Width - img.ScaledWidth) / 2;
                float imgY = (r2.Height - img.ScaledHeight) / 2;
                imgParagraph.Add(new Chunk(img, imgX, imgY, false));

                ct2.AddElement(imgParagraph);
                ct2.Go();
            }
            // Starting value taken from the font already on the appearance; it is replaced below
            // whenever text is drawn.
            float fontSize = sig.Layer2Font.CalculatedSize;
            if (sig.SignatureRenderingMode != iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                iTextSharp.text.pdf.ColumnText ct2;
                // FitText looks for the largest size, at most 70, at which Layer2Text fits a box 5
                // units smaller than r1 each way; that size is then passed as the column's
                // leading.
                iTextSharp.text.Rectangle boundingBox = new iTextSharp.text.Rectangle(r1.Width - 5, r1.Height - 5);
                fontSize = iTextSharp.text.pdf.ColumnText.FitText(sig.Layer2Font, sig.Layer2Text, boundingBox, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                ct2 = new ColumnText(n2);
                ct2.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                ct2.SetSimpleColumn(new Phrase(sig.Layer2Text, sig.Layer2Font), r1.Left, r1.Bottom, r1.Right, r1.Top, fontSize, Element.ALIGN_LEFT);
                // Go(true) only simulates the layout and leaves YLine where the text would end;
                // this pass draws nothing.
                ct2.Go(true);
                // The real pass moves the column down by half of the measured YLine and draws the
                // text, so the final placement depends on how far the simulated text ran.
                ct2.SetSimpleColumn(new Phrase(sig.Layer2Text, sig.Layer2Font), r1.Left, r1.Bottom-ct2.YLine / 2, r1.Right, r1.Top + SigMargin - ct2.YLine / 2, fontSize, Element.ALIGN_LEFT);
                ct2.Go();
            }
        }

        /// <summary>
        /// Same layout as SetSigPosition, but with the caller's point size instead of a fitted one.
        /// It replaces sig.Layer2Font with a Times font built from embedded resource bytes at that
        /// size. The image rectangles start 1 unit from the bottom rather than SigMargin, and the
        /// text is drawn in a single pass from the top-left of r1, with no measuring pass to shift
        /// it.
        /// </summary>
        private void SetSigPositionWithFontSize(PdfSignatureAppearance sig, iTextSharp.text.Rectangle rect, float fontSize, int intFontStyle = 0, int rotation = 0)
        {
            iTextSharp.text.Rectangle r1 = null;
            iTextSharp.text.Rectangle r2 = null;
            float width = rect.Width;
            float height = rect.Height;
            iTextSharp.awt.geom.AffineTransform transformation = new iTextSharp.awt.geom.AffineTransform();
            if (rotation == 1)
            {
                width = rect.Height;
                height = rect.Width;
                transformation = new iTextSharp.awt.geom.AffineTransform(0, 1, -1, 0, rect.Width, 0);
            }
            else if (rotation == 2)
            {
                transformation = new iTextSharp.awt.geom.AffineTransform(-1, 0, 0, -1, rect.Width, rect.Height);
            }
            else if (rotation == 3)
            {
                width = rect.Height;
                height = rect.Width;
                transformation = new iTextSharp.awt.geom.AffineTransform(0, -1, 1, 0, 0, rect.Height);
            }
            if (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION ||
                (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION && sig.SignatureGraphic != null))
            {
                r2 = new iTextSharp.text.Rectangle(SigMargin, 1, width / 2 - SigMargin, height);
                r1 = new iTextSharp.text.Rectangle(width / 2 + 0.25f, SigMargin, width - 0.25f, height - SigMargin);
                if (height > width)
                {
                    r2 = new iTextSharp.text.Rectangle(SigMargin, height / 2 - 1, width - SigMargin, height);
                    r1 = new iTextSharp.text.Rectangle(SigMargin, SigMargin, width - SigMargin, height / 2 - SigMargin);
                }
            }
            else if (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                r2 = new iTextSharp.text.Rectangle(SigMargin, 1, width - SigMargin, height);
            }
            else
            {
                r1 = new iTextSharp.text.Rectangle(SigMargin, SigMargin, width - SigMargin, height - SigMargin);
            }

            PdfTemplate n2 = sig.GetLayer(2);
            if (rotation != 0) n2.Transform(transformation);
            if (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION)
            {
                iTextSharp.text.pdf.ColumnText ct2 = new iTextSharp.text.pdf.ColumnText(n2);
                ct2.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                ct2.SetSimpleColumn(r2.Left, r2.Bottom, r2.Right, r2.Top, NoLeading, Element.ALIGN_MIDDLE);
                iTextSharp.text.Image img = sig.SignatureGraphic;
                img.ScaleToFit(r2.Width, r2.Height);
                Paragraph imgParagraph = new Paragraph();
                float imgY = -img.ScaledHeight + 15;
                imgY = imgY - ((r2.Height - img.ScaledHeight) / 2);
                if (height > width)
                {
                    r1 = new iTextSharp.text.Rectangle(SigMargin, SigMargin, width - SigMargin, height / 2 - SigMargin + (r2.Height - img.ScaledHeight));
                    imgParagraph.Add(new Chunk(img, SigMargin, -img.ScaledHeight + 15, false));
                }
                else
                {
                    // Same leftward shift as in SetSigPosition with slightly different constants:
                    // in a 180-wide box r2 is 89 wide, so an image scaled to 60 wide gives r1
                    // starting at 90 + 3 - 29 = 64.
                    r1 = new iTextSharp.text.Rectangle((width / 2) + 3 - (r2.Width - img.ScaledWidth), 2, width - SigMargin, height - SigMargin);
                    imgParagraph.Add(new Chunk(img, SigMargin, imgY, false));
                }
                ct2.AddElement(imgParagraph);
                ct2.Go();
            }
            else if (sig.SignatureRenderingMode == iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                iTextSharp.text.pdf.ColumnText ct2 = new iTextSharp.text.pdf.ColumnText(n2);
                ct2.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                ct2.SetSimpleColumn(r2.Left, r2.Bottom, r2.Right, r2.Top, NoLeading, Element.ALIGN_MIDDLE);

                iTextSharp.text.Image img = sig.SignatureGraphic;
                img.ScaleToFit(r2.Width, r2.Height);
                Paragraph imgParagraph = new Paragraph(r2.Height);
                float imgX = (r2.Width - img.ScaledWidth) / 2;
                float imgY = (r2.Height - img.ScaledHeight) / 2;
                imgParagraph.Add(new Chunk(img, imgX, imgY, false));

                ct2.AddElement(imgParagraph);
                ct2.Go();
            }
            if (sig.SignatureRenderingMode != iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                iTextSharp.text.Rectangle boundingBox = new iTextSharp.text.Rectangle(r1.Width, r1.Height);

                // The font is rebuilt from the embedded Times bytes with IDENTITY_H encoding and
                // embedding on, so characters outside Latin-1, such as those in the Vietnamese
                // captions, have glyphs; subsetting keeps only the glyphs used.
                byte[] fontBytes = Properties.Resources.times;

                BaseFont baseFont = BaseFont.CreateFont("Times.ttf", BaseFont.IDENTITY_H, true, true, fontBytes, null);
                
                baseFont.Subset = true;
                // fontSize here is the caller's FontSize, and it is also the column leading a few
                // lines below, so text lines sit exactly one font size apart.
                Font layer2Font = new Font(baseFont, fontSize, intFontStyle == 0 ? 0 : 2);
                sig.Layer2Font = layer2Font;
                ColumnText ct2= new ColumnText(n2);
                ct2.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                ct2.SetSimpleColumn(new Phrase(sig.Layer2Text, sig.Layer2Font), r1.Left, r1.Bottom, r1.Right, r1.Top, fontSize, Element.ALIGN_LEFT);
                ct2.Go();
            }

        }

        private void SignPDFAtLocation(int page, int llx, int lly, int width, int height, int rotation = 0)
        {
            FileStream fout = null;
            try
            {
                if (signerCert == null)
                {
                    throw new Exception("Certificate của người ký không được để trống");
                }
                if (!File.Exists(pdfInputPath))
                {
                    throw new Exception("Không tồn tại file cần ký");
                }
                lock (sync_instance)
                {
                    X509CertificateParser cp = new X509CertificateParser();
                    X509Certificate[] cbc = new X509Certificate[] { cp.ReadCertificate(signerCert.RawData) };
                    PdfReader readerSign = new PdfReader(pdfInputPath);
                    if (readerSign.IsEncrypted())
                    {
                        readerSign.Close();
                        throw new Exception("The document you are to sign is encrypted! Please decrypt it.");
                    }
                    try
                    {
                        fout = new FileStream(pdfOutputPath, FileMode.Create);
                    }
                    catch (System.Security.SecurityException)
                    {
                        readerSign.Close();
                        throw new Exception("The application does not have permission to this drive or directory! Please change the Path.");
                    }
                    catch (IOException)
                    {
                        readerSign.Close();
                        throw new Exception("Can't write in the selected drive or directory! Please change the Path.");
                    }
                    // a missing or too large page number means the last page
                    int pageNumber = page;
                    if (pageNumber == 0 || pageNumber > readerSign.NumberOfPages)
                    {
                        pageNumber = readerSign.NumberOfPages;
                    }
                    else if (pageNumber < 0)
                    {
                        pageNumber = 1;
                    }
                    bool hasSignatures = readerSign.AcroFields.GetSignatureNames().Count > 0;
                    PdfStamper stamper = PdfStamper.CreateSignature(readerSign, fout, '\0', null, true);
                    CertInfo cert = new CertInfo(signerCert.RawData);
                    string desc = GetSignerInfo("");
                    PdfSignatureAppearance sap = stamper.SignatureAppearance;
                    sap.SetVisibleSignature(new iTextSharp.text.Rectangle(llx, lly, llx + width, lly + height), pageNumber, sap.GetNewSigName());
                    sap.SignatureRenderingMode = sigAppearance;
                    sap.SignDate = System.DateTime.Now;
                    sap.Reason = string.IsNullOrEmpty(strReason) ? string.Format("Ký X.509 {0}", cert.ToString()) : strReason;
                    sap.Location = LicenseContents.Factory;
                    sap.Contact = LicenseContents.SIGNCONTACT;
                    sap.Acro6Layers = true;
                    if (!hasSignatures)
                    {
                        sap.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
                    }
                    float fontSize = 5;
                    byte[] fontBytes = Properties.Resources.times;
                    BaseFont baseFont = BaseFont.CreateFont("Times.ttf", BaseFont.IDENTITY_H, true, true, fontBytes, null);
                    baseFont.Subset = true;
                    iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(llx, lly, llx + width - 2, lly + height - 2);
                    Font layer2Font;
                    ITSAClient tsc;
                    if (sigAppearance != PdfSignatureAppearance.RenderingMode.DESCRIPTION && imgSig != null)
                    {
                        // X509 and Image Sig
                        sap.SignatureGraphic = iTextSharp.text.Image.GetInstance(imgSig, imgSig.RawFormat);
                    }
                    layer2Font = new Font(baseFont, fontSize - 1, intFontStyle == 0 ? 0 : 2);
                    fontSize = ColumnText.FitText(layer2Font, desc, rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                    sap.Layer2Text = desc;
                    sap.Layer2Font = layer2Font;
                    if (intFontSize == 0)
                    {
                        SetSigPosition(sap, rect, rotation);
                    }
                    else
                    {
                        SetSigPositionWithFontSize(sap, rect, intFontSize, intFontStyle, rotation);
                    }
                    tsc = null;
                    if (!string.IsNullOrEmpty(strTsaUrl))
                    {
                        tsc = new TSAClientBouncyCastle(strTsaUrl, null, null, 4096, DefaultHashAlgorithm);
                    }
                    // Perform the external signing
                    try
                    {
                        IExternalSignature sigSigner = null;
                        if (blnMSSPMode)
                        {
                            sigSigner = new MSSP_Signature(strPhone, mssp, strMessageToBeDisplayed, signerCert, DefaultHashAlgorithm);
                        }
                        else
                        {
                            sigSigner = new APSignature(strPhone, strMessageToBeDisplayed, signerCert, DefaultHashAlgorithm);
                        }
                        SignExternalPdf(sap, sigSigner, cbc, null, null, tsc, 0, CryptoStandard.CMS);
                    }
                    catch (Exception ex_signer)
                    {
                        LogUtil.Error(new Exception("Phiên ký bị lỗi", ex_signer));
                        if (ex_signer.Message.Contains("Expected 'SignatureValue'"))
                            throw new Exception("Phiên ký bị từ chối, phiên ký bị vô hiệu");
                        else if (ex_signer.Message.Contains("resulted in fault"))
                            throw new Exception("Hệ thống CA chưa sẵn sàng hoặc quá tải. Vui lòng thử lại sau");
                        else if (ex_signer.Message.Contains("XML response 22"))
                            throw new Exception("Thuê bao chưa trả lời yêu cầu ký số. Vui lòng thử lại sau");
                        else
                            throw new Exception("Yêu cầu ký số bị từ chối. Vui lòng kiểm tra lại thông tin ký số hoặc thử lại sau");
                    }
                }
            }
            catch (Exception ex)
            {
                if (fout != null)
                {
                    fout.Close(); // Close output file to be able to remove it
                }
                if (File.Exists(pdfOutputPath))
                {
                    try
                    {
                        File.Delete(pdfOutputPath);
                    }
                    catch { }
                }
                // throw ex rethrows the same exception object but restarts its stack trace at this
                // line.
                throw ex;
            }
            finally
            {
                if (fout != null)
                {
                    fout.Close();
                }
            }
        }

        ////////////////////////////////////////////////
        // Description: Sign Digital Signature
        ////////////////////////////////////////////////
        public void SignApprove()
        {
            // Order matters: CheckMSSPproperties sets mssp and fetches signerCert, which
            // CheckSignerCert needs; CheckSignerCert fills chain, which SignPDF embeds;
            // calcSigApproveLoc sets the page and corner that SignPDF reads. Any failing step
            // throws before the output file is opened.
            CheckProperties();
            CheckMSSPproperties();
            CheckSignerCert();
            // The approval box is anchored on SignerName in the document text, near the date
            // label.
            calcSigApproveLoc();
            SignPDF();                              // Perform hashing and signing process
        }

        /// <summary>
        /// Same sequence as SignApprove, except that the box is anchored on a fixed marker string
        /// instead of the signer's name.
        /// </summary>
        public void Initial()
        {
            CheckProperties();
            CheckMSSPproperties();
            CheckSignerCert();
            CalcInitialLoc();
            SignPDF();                              // Perform hashing and signing process
        }

        // check inputs
        private void CheckProperties()
        {
            // Shared input check for SignApprove, Initial and SignLoc. It runs before any network
            // call, so bad input fails without contacting a signing service.
            if (string.IsNullOrEmpty(pdfInputPath) || string.IsNullOrEmpty(pdfOutputPath))
            {
                throw new ArgumentException("Thuộc tính InputPdf và OutputPdf không được để trống");
            }
            // check phone number
            if (string.IsNullOrEmpty(strPhone))
            {
                throw new ArgumentException("Số điện thoại không được để trống");
            }
            //Check Reason            
            if (string.IsNullOrEmpty(strMessageToBeDisplayed))
            {
                throw new ArgumentException("Nội dung hiển thị cần ký không được để trống");
            }
            // if display signature image
            if (sigAppearance != iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION && 
                sigAppearance != iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION)
            {
                // GRAPHIC and GRAPHIC_AND_DESCRIPTION need an image, because the layout methods
                // read it unconditionally in those modes.
                if (imgSig == null)
                {
                    throw new ArgumentException("Ảnh chữ ký không được để trống");
                }
            }
            // IsPDF opens the file once, only to see whether it parses; it runs after the cheaper
            // property checks.
            if (!IsPDF(pdfInputPath))
            {
                throw new ArgumentException("Không xác định được loại file cần ký");
            }
        }

        /// <summary>
        /// Prepares the signing back end and the signer certificate. In MSSP mode it checks the
        /// partner credentials, builds MSSP_API from APCertificate or else from the certificate
        /// file, and fetches the certificate by phone if none is set. Otherwise it fetches the
        /// certificate through AP_API. A preset Cert skips the fetch in both modes. Any fetch or
        /// parse failure becomes a GetCertException with the original exception inside.
        /// </summary>
        void CheckMSSPproperties()
        {
            // check inputs
            if (blnMSSPMode)
            {
                if (string.IsNullOrEmpty(strAPID) || string.IsNullOrEmpty(strAPPWD))
                {
                    throw new ArgumentException("API_ID và API_PWD của đối tác không được để trống");
                }
                if (apCert != null) // If AP certificate is set directly, then use it for initalizing MSSP object
                {
                    mssp = new MSSP_API(strAPID, strAPPWD, apCert);
                }
                else // If AP certificate is not set directly, then initialize MSSP object with the certificate file path and its password
                {
                    if (string.IsNullOrEmpty(strAPCertPath) || string.IsNullOrEmpty(strAPCertPassword))
                    {
                        throw new ArgumentException("Đường dẫn file certificate hoặc mật khẩu truy cập không được để trống");
                    }
                    mssp = new MSSP_API(strAPID, strAPPWD, strAPCertPath, strAPCertPassword);
                }
                if (signerCert == null)
                {
                    try
                    {
                        byte[] bCert = mssp.GetCert(strPhone);
                        signerCert = new X509Certificate2(bCert);
                    }
                    catch (System.Exception ex)
                    {
                        throw new GetCertException("Không hỗ trợ lấy Certificate từ MSSP.", ex);
                    }
                }
            }
            else
            {
                if (signerCert == null)
                {
                    try
                    {
                        byte[] bCert = new AP_API().GetCert(strPhone);
                        signerCert = new X509Certificate2(bCert);
                    }
                    catch (System.Exception ex)
                    {
                        throw new GetCertException("Không hỗ trợ lấy Certificate từ phía Đối tác.", ex);
                    }
                }
            }
        }

        // check whether the certificate is a valid one should be revoked or expired
        void CheckSignerCert()
        {
            // Under the static lock, at most one certificate check runs at a time across all
            // instances.
            lock (sync_process)
            {
                // The check is made against the current time.
                CertChecker checker = new CertChecker(signerCert, DateTime.Now, true, false, null);
                checker.OnlineCheckingAllowed = blnAllowOnlineCheckingCert;
                checker.CheckingViaOcsp = blnAllowCheckingCertViaOCSP;
                CertVerificationStatus status = checker.Check();
                // chain is stored before the status is judged, so it is set even when the switch
                // below throws.
                chain = checker.Chain;
                // Valid and NoCRLCheckOnline let signing continue. Any status not listed also falls
                // through and passes.
                switch (status)
                {
                    case CertVerificationStatus.Valid: // Success 
                        break;
                    case CertVerificationStatus.CheckingFailed: throw new CertCheckingException("Certificate không đúng định dạng");
                    case CertVerificationStatus.Expired: throw new CertCheckingException("Certificate đã hết hiệu lực sử dụng");
                    case CertVerificationStatus.NotYetValid: throw new CertCheckingException("Certificate chưa có hiệu lực sử dụng");
                    case CertVerificationStatus.BadChain: throw new CertCheckingException("Đường dẫn chứng thực số được ký bởi Certificate không hợp lệ");
                    case CertVerificationStatus.Revoked: throw new CertCheckingException("Trạng thái chứng thư số được ký không rõ ràng (ban đầu chứng thư số được coi là bị thu hồi theo thiết kế)");
                    case CertVerificationStatus.DownloadError: throw new CertCheckingException("Không tải được CRL cho chứng thư số được kýại");
                    case CertVerificationStatus.OCSPUnknown: throw new CertCheckingException("Trạng thái chứng thư số được ký là không xác định (không phải do cơ chế CRL online, áp dụng cho cơ chế OCSP)");
                    case CertVerificationStatus.BadCRL: throw new CertCheckingException("Chứng thư số chưa có hiệu lực");
                    case CertVerificationStatus.CARevoked: throw new CertCheckingException("CA gốc mặc định hoặc Sub CA làm việc không hợp lệ");
                    case CertVerificationStatus.BadCRLLinks: throw new CertCheckingException("Không tải được CRL để xác định bất kỳ thông tin nào về trạng thái Chứng thư số được ký.");
                    case CertVerificationStatus.NoCRLCheckOnline: // Trusted
                        break;
                }
            }
        }

        // locate the signature box
        void calcSigApproveLoc()
        {
            // Becomes 1 when the document has no date label; the page and position filters below
            // apply only while it is 0.
            int noDateLabel = 0;
            if (string.IsNullOrEmpty(strSignerName))
            {
                throw new ArgumentException("Tên người ký không được để trống");
            }
            // The first match of this label sets both the page and the height limit for the name
            // search.
            List<TextPosition> dateItems = PdfUtil.LocateText(pdfInputPath, "Ngày ký");
            // Every occurrence of the signer's name, each with its page and text rectangles.
            List<TextPosition> nameItems = PdfUtil.LocateText(pdfInputPath, strSignerName);
            if (nameItems.Count == 0)
            {
                throw new SignatureException("Không tìm thấy vị trí hiển thị chữ ký");
            }
            if (dateItems.Count == 0)
            {
                noDateLabel = 1;
            }
            bool blnFound = false;
            // The loop does not break, so the values left at the end come from nameItems[0], the
            // first match that passes the page filter.
            for (int i = nameItems.Count - 1; i >= 0; i--) // up to down
            {
                TextPosition p = nameItems[i];
                if (noDateLabel == 0)
                {
                    // With a date label present, only names on the same page as the first date
                    // label count.
                    if (p.Page != dateItems[0].Page)                    
                        continue;                    
                }
                // Fallback used when no rectangle passes the filters below.
                System.util.RectangleJ loc = p.Locations[0];
                for (int j = p.Locations.Count - 1; j >= 0; j--)
                {
                    System.util.RectangleJ candidate = p.Locations[j];
                    if (noDateLabel == 0)
                    {
                        // A name rectangle is taken only if it starts at X 200 or more and lies
                        // below the date label, which means a smaller Y in PDF coordinates.
                        // Scanning runs from the last rectangle backward and stops at the first
                        // one that passes.
                        if (candidate.X < 200)
                            continue;
                        if (candidate.Y >= dateItems[0].Locations[0].Y)
                            continue;
                        loc = candidate;
                        break;
                    }
                    else
                    {
                        loc = candidate;
                        break;
                    }                    
                }
                intSigPage = p.Page;
                // The box is centred horizontally on the name: X 300 and width 100 with the
                // default 180-wide box give 300 + (100 - 180) / 2 = 260.
                intSigPositionX = (int)(loc.X + ((loc.Width - intSigWidth) / 2));
                // The lower edge of the box sits three name heights plus 10 above the name's Y: Y
                // 400 and height 10 give 440.
                intSigPositionY = (int)(loc.Y + 3 * loc.Height)+10;
                blnFound = true; 
            }
            if (!blnFound)
            {
                throw new SignatureException("Không tìm thấy vị trí hiển thị chữ ký");
            }
        }

        /// <summary>
        /// Places the box on the last occurrence of a fixed marker text anywhere in the document.
        /// The box centre lands on the marker's right end at the marker's Y, using integer halves
        /// of the box size.
        /// </summary>
        void CalcInitialLoc()
        {

            string str_searchtext = "*IDGNS*";
            List<TextPosition> items = PdfUtil.LocateText(pdfInputPath, str_searchtext);
            if (items.Count == 0) throw new SignatureException("Không tìm thấy vị trí hiển thị chữ ký");
            var loc = items[items.Count - 1];
            System.util.RectangleJ loc0 = loc.Locations[0];
            intSigPage = loc.Page;
            // Example: a marker at X 100 and width 50 with the 180 by 100 default gives X = 100 +
            // 50 - 90 = 60 and Y = markerY - 50.
            intSigPositionX = (int)(loc0.X + loc0.Width - intSigWidth / 2);
            intSigPositionY = (int)(loc0.Y - intSigHeight / 2);
        }


        /// <summary>
        /// Writes the signed copy to OutputPdf with the visible box at intSigPage and the stored
        /// corner, and needs signerCert, chain and the position fields set by the earlier steps. It
        /// opens the input, starts an incremental update, builds the appearance, then hands hashing
        /// and the external call to SignExternalPdf together with the whole chain and an OCSP
        /// client. On failure it closes the output and tries to delete it before rethrowing.
        /// </summary>
        private void SignPDF()
        {
            FileStream fout = null;
            try
            {

                lock (sync_instance)
                {
                    X509CertificateParser cp = new X509CertificateParser();
                    X509Certificate[] cbc = new X509Certificate[] { cp.ReadCertificate(signerCert.RawData)};
                    PdfReader readerSign = new PdfReader(pdfInputPath);
                    if (readerSign.IsEncrypted())
                    {
                        readerSign.Close();
                        throw new SignatureException("The document you are to sign is encrypted! Please decrypt it.");
                    }
                    try
                    {
                        fout = new FileStream(pdfOutputPath, FileMode.Create);
                    }
                    catch (System.Security.SecurityException)
                    {
                        readerSign.Close();
                        throw new SignatureException("The application does not have permission to this drive or directory! Please change the Path.");
                    }
                    catch (IOException)
                    {
                        readerSign.Close();
                        throw new SignatureException("Can't write in the selected drive or directory! Please change the Path.");
                    }
                    // The page from the location step must exist. Any value outside 1 to
                    // NumberOfPages is refused, and the catch below removes the empty output file.
                    int pageNumber = intSigPage;
                    if (pageNumber <= 0 || pageNumber > readerSign.NumberOfPages)
                    {
                        readerSign.Close();
                        throw new SignatureException("The page to sign does not exist");
                    }
                    // Read before the stamper is created, because the certification level below
                    // depends on whether the input already had signatures.
                    bool hasSignatures = readerSign.AcroFields.GetSignatureNames().Count > 0;
                    // The last argument turns on append mode, so the signature goes into an
                    // incremental update that leaves the earlier bytes, and any earlier
                    // signatures, unchanged.
                    PdfStamper stamper = PdfStamper.CreateSignature(readerSign, fout, '\0', null, true);
                    CertInfo cert = new CertInfo(signerCert.RawData);
                    // An empty argument makes the date line use the current time.
                    string desc = GetSignerInfo("");
                    PdfSignatureAppearance sap = stamper.SignatureAppearance;
                    // GetNewSigName picks a field name not yet used in the document; the box
                    // rectangle is given in page coordinates.
                    sap.SetVisibleSignature(new iTextSharp.text.Rectangle(intSigPositionX, intSigPositionY, intSigPositionX + intSigWidth, intSigPositionY + intSigHeight), pageNumber, sap.GetNewSigName());
                    sap.SignatureRenderingMode = sigAppearance;
                    sap.SignDate = System.DateTime.Now;
                     // Without a Reason, the certificate's CertInfo string follows a fixed prefix.
                     sap.Reason = string.IsNullOrEmpty(strReason) ? string.Format("Ký X.509 {0}", cert.ToString()) : strReason;
                    
                    sap.Location = LicenseContents.Factory;
                    sap.Contact = LicenseContents.SIGNCONTACT;                    
                    sap.Acro6Layers = true;
                    // Only the first signature certifies the document and allows later form
                    // filling; later ones are plain approval signatures, because a certification
                    // signature has to be the first one in a PDF.
                    if (!hasSignatures)
                    {
                        sap.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
                    }
                    float fontSize = 5 ;
                    byte[] fontBytes = Properties.Resources.times;
                    // Times is loaded from the embedded resource with IDENTITY_H, so the accented
                    // characters in captions and names keep their glyphs.
                    BaseFont baseFont = BaseFont.CreateFont("Times.ttf", BaseFont.IDENTITY_H, true, true, fontBytes, null);
                    baseFont.Subset = true;
                    // Same rectangle as the visible box. Only its width and height matter to the
                    // layout methods, which work in box-local coordinates.
                    iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(intSigPositionX, intSigPositionY, intSigPositionX + intSigWidth, intSigPositionY + intSigHeight);
                    Font layer2Font;
                    ITSAClient tsc;
                    // In DESCRIPTION mode the image is not attached, even when one is set.
                    if (sigAppearance != PdfSignatureAppearance.RenderingMode.DESCRIPTION && imgSig != null)
                    {
                        // X509 and Image Sig
                        sap.SignatureGraphic = iTextSharp.text.Image.GetInstance(imgSig, imgSig.RawFormat);
                    }
                    // A 4-point starting font for the text layer; SetSigPositionWithFontSize
                    // replaces it when FontSize is set.
                    layer2Font = new Font(baseFont, fontSize - 1, intFontStyle == 0 ? 0 : 2);
                    fontSize = ColumnText.FitText(layer2Font, desc, rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                    sap.Layer2Text = desc;
                    sap.Layer2Font = layer2Font;
                    // FontSize 0 means a fitted size; any other value is used as given.
                    if (intFontSize == 0)
                    {
                        SetSigPosition(sap, rect, 0);
                    }
                    else
                    {
                        SetSigPositionWithFontSize(sap, rect, intFontSize, intFontStyle, 0);
                    }
                    tsc = null;

                    if (!string.IsNullOrEmpty(strTsaUrl))
                    {
                        tsc = new TSAClientBouncyCastle(strTsaUrl, null, null, 4096, DefaultHashAlgorithm);
                    }
                    // Perform the external signing
                    try
                    {
                        IExternalSignature sigSigner = null;
                        if (blnMSSPMode)
                        {
                            // Reached only when mssp is still null; this builds it from the
                            // certificate file and password, not from APCertificate.
                            if (mssp == null)
                            {
                                mssp = new MSSP_API(strAPID, strAPPWD, strAPCertPath, strAPCertPassword);
                            }
                            sigSigner = new MSSP_Signature(strPhone, mssp, strMessageToBeDisplayed, signerCert, DefaultHashAlgorithm);
                        }
                        else
                        {
                            sigSigner = new APSignature(strPhone, strMessageToBeDisplayed, signerCert, DefaultHashAlgorithm);
                        }
                        // SignExternalPdf makes the OCSP request only when the chain holds at
                        // least one certificate after the signer certificate.
                        IOcspClient ocspClient = new OcspClientBouncyCastle();
                        // The full chain from CheckSignerCert is embedded here, so CheckSignerCert
                        // must run before SignPDF or chain is null.
                        SignExternalPdf(sap, sigSigner, chain, null, ocspClient, tsc, 0, CryptoStandard.CMS);                        
                    }
                    catch (Exception ex_signer)
                    {
                        // Failures are logged with the original exception, then reduced to one of
                        // four messages by matching text in the original message. The first match
                        // wins, anything else gets the generic rejection, and the original
                        // exception is not attached to the new one.
                        LogUtil.Error(new Exception("Phiên ký bị lỗi", ex_signer));
                        if (ex_signer.Message.Contains("Expected 'SignatureValue'"))
                            throw new SignatureException("Phiên ký bị từ chối, phiên ký bị vô hiệu");
                        else if (ex_signer.Message.Contains ("resulted in fault"))                         
                            throw new SignatureException("Hệ thống CA chưa sẵn sàng hoặc quá tải. Vui lòng thử lại sau");
                        else if (ex_signer.Message.Contains ("XML response 22"))                        
                            throw new SignatureException("Thuê bao chưa trả lời yêu cầu ký số. Vui lòng thử lại sau");
                        else
                            throw new SignatureException("Yêu cầu ký số bị từ chối. Vui lòng kiểm tra lại thông tin ký số hoặc thử lại sau");
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch also receives the exceptions thrown inside the lock, so every
                // failure path goes through the attempt to remove the partly written output.
                if (fout != null)
                {
                    fout.Close(); // Close output file to be able to remove it
                }
                if (File.Exists(pdfOutputPath))
                {
                    try
                    {
                        File.Delete(pdfOutputPath);
                    }
                    catch { }
                }
                throw ex;
            }
            finally
            {
                if (fout != null)
                {
                    fout.Close();
                }
            }

        }

        /// <summary>
        /// Collects encoded CRLs for one certificate from every non-null client in crlList. It
        /// returns null both when crlList is null and when no client returned anything, so the
        /// caller can test for null alone.
        /// </summary>
        private static ICollection<byte[]> GetCrlBytes(X509Certificate certificate, ICollection<ICrlClient> crlList)
        {
            if (crlList == null)
                return null;

            List<byte[]> bytes = new List<byte[]>();

            foreach (ICrlClient cc in crlList)
            {
                if (cc == null) continue;
                ICollection<byte[]> b = cc.GetEncoded(certificate, null);
                if (b != null)
                    bytes.AddRange(b);
            }

            if (bytes.Count == 0)
                return null;

            return bytes;
        }

        ////////////////////////////////////////////////
        // Description: Check Document is PDF to sign
        ////////////////////////////////////////////////
        public static bool IsPDF(string filename)
        {
            // Only InvalidPdfException becomes false; other exception types from opening the file
            // reach the caller.
            try
            {
                PdfReader pdfReader = new PdfReader(filename);
                pdfReader.Close();
                return true;
            }
            catch (iTextSharp.text.exceptions.InvalidPdfException)
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure from Authorization.ValidateLicense is wrapped, with the cause kept as the
        /// inner exception.
        /// </summary>
        private void CheckLicense()
        {
            try
            {
                Authorization.ValidateLicense();
            }
            catch (Exception ex)
            {
                throw new Exception("Không thực hiện được hàm CheckLicense", ex);
            }
        }

        /// <summary>
        /// Makes a detached CMS signature with an external signer. It sets the signature dictionary
        /// and reserves a hex Contents gap, then digests the byte ranges around that gap. The
        /// signer signs the authenticated attributes built from that digest and any OCSP or CRL
        /// data, and the encoded PKCS#7 is written, zero-padded, into the gap. An estimatedSize of
        /// 0 means the size is worked out here. PreClose must come before GetRangeStream, and Close
        /// must come last.
        /// </summary>
        private void SignExternalPdf(PdfSignatureAppearance sap, IExternalSignature signature, ICollection<Org.BouncyCastle.X509.X509Certificate> chain, ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            List<Org.BouncyCastle.X509.X509Certificate> certChain = new List<Org.BouncyCastle.X509.X509Certificate>(chain);
            ICollection<byte[]> crlBytes = null;
            int i = 0;
            // CRLs come from the first chain certificate for which any client returns data; with a
            // null crlList, as in SignPDF, this stays null.
            while (crlBytes == null && i < certChain.Count)
                crlBytes = GetCrlBytes(certChain[i++], crlList);

            if (estimatedSize == 0)
            {
                // Example for SignPDF with a TSA: 8192 + 4192 for OCSP + 4192 for the timestamp =
                // 16576 bytes; each CRL would add its length plus 10.
                estimatedSize = 8192;
                if (crlBytes != null)
                {
                    foreach (byte[] element in crlBytes)
                    {
                        estimatedSize += element.Length + 10;
                    }
                }
                if (ocspClient != null)
                {
                    estimatedSize += 4192;
                }
                if (tsaClient != null)
                {
                    estimatedSize += 4192;
                }
            }

            // chain must not be empty, since its first entry becomes the certificate on the
            // appearance.
            sap.Certificate = certChain[0];
            if (sigtype == CryptoStandard.CADES)
            {
                sap.AddDeveloperExtension(PdfDeveloperExtension.ESIC_1_7_EXTENSIONLEVEL2);
            }
            // CADES gets the ETSI subfilter and the developer extension; every caller here passes
            // CMS, which gives adbe.pkcs7.detached.
            PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKLITE,
                sigtype == CryptoStandard.CADES ? PdfName.ETSI_CADES_DETACHED : PdfName.ADBE_PKCS7_DETACHED);
            dic.Reason = sap.Reason;
            dic.Location = sap.Location;
            dic.SignatureCreator = sap.SignatureCreator;
            dic.Contact = sap.Contact;
            dic.Date = new PdfDate(sap.SignDate);
            sap.CryptoDictionary = dic;

            Dictionary<PdfName, int> exc2 = new Dictionary<PdfName, int>();
            // The gap holds two hex characters per byte plus the two angle brackets, so 16576
            // bytes reserve 33154 characters.
            exc2[PdfName.CONTENTS] = estimatedSize * 2 + 2;
            // PreClose writes everything except the gap, which fixes the byte ranges that
            // GetRangeStream then reads.
            sap.PreClose(exc2);

            String hashAlgorithm = signature.GetHashAlgorithm();
            PdfPKCS7 sgn = new PdfPKCS7(null, chain, hashAlgorithm, false);

            // The digest covers the whole file except the Contents gap.
            byte[] buf = DigestAlgorithms.Digest(sap.GetRangeStream(), hashAlgorithm);

            byte[] ocsp = null;
            // The OCSP request needs the issuer, so it is made only when the chain has at least
            // two entries.
            if (chain.Count >= 2 && ocspClient != null)
            {
                ocsp = ocspClient.GetEncoded(certChain[0], certChain[1], null);
            }

            // The signer signs these authenticated attribute bytes, which embed the document
            // digest and any OCSP and CRL data; it does not sign the document digest directly.
            byte[] authenticatedAttributeBytes =
                sgn.getAuthenticatedAttributeBytes(buf, ocsp, crlBytes, sigtype);
            byte[] extSignature = signature.Sign(authenticatedAttributeBytes);
            sgn.SetExternalDigest(extSignature, null, signature.GetEncryptionAlgorithm());

            // When tsaClient is set, the timestamp is requested here, over the signature value.
            byte[] encodedSig = sgn.GetEncodedPKCS7(buf, tsaClient, ocsp, crlBytes, sigtype);

            // A signature larger than the reserved space throws IOException, and the caller's
            // catch then deletes the output.
            if (estimatedSize < encodedSig.Length)
                throw new IOException("Not enough space");

            // Unused bytes stay zero, so the value written always has exactly the reserved length.
            byte[] paddedSig = new byte[estimatedSize];
            System.Array.Copy(encodedSig, 0, paddedSig, 0, encodedSig.Length);

            PdfDictionary dic2 = new PdfDictionary();
            dic2.Put(PdfName.CONTENTS, new PdfString(paddedSig).SetHexWriting(true));

            // Close writes the hex signature into the gap and finishes the output.
            sap.Close(dic2);
        }

        /// <summary>
        /// Writes a preview copy to OutputPdf with the approval box filled with sample text and an
        /// empty signature, so the box placement can be seen without a certificate, a phone or a
        /// signing service. SignerName is still needed to find the location.
        /// </summary>
        public void PreviewSignature()
        {
            if (string.IsNullOrEmpty(pdfInputPath) || string.IsNullOrEmpty(pdfOutputPath))
            {
                throw new ArgumentException("Thuộc tính InputPdf và OutputPdf không được để trống");
            }
            // if display signature image
            if (sigAppearance != iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION &&
                sigAppearance != iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION)
            {
                if (imgSig == null)
                {
                    throw new ArgumentException("Ảnh chữ ký không được để trống");
                }
            }
            if (!IsPDF(pdfInputPath))
            {
                throw new ArgumentException("Không xác định được loại file cần ký");
            }
            // locate the position of sig box
            calcSigApproveLoc();
            SketchSignature();
        }

        /// <summary>
        /// Same steps as SignPDF up to the appearance, but with sample text, a fixed reason and no
        /// certificate or chain. Instead of signing, it writes a blank signature container with 10
        /// bytes reserved, which leaves an empty Contents gap.
        /// </summary>
        private void SketchSignature()
        {
            FileStream fout = null;
            try
            {

                lock (sync_instance)
                {
                    PdfReader readerSign = new PdfReader(pdfInputPath);
                    if (readerSign.IsEncrypted())
                    {
                        readerSign.Close();
                        throw new SignatureException("The document you are to sign is encrypted! Please decrypt it.");
                    }
                    try
                    {
                        fout = new FileStream(pdfOutputPath, FileMode.Create);
                    }
                    catch (System.Security.SecurityException)
                    {
                        readerSign.Close();
                        throw new SignatureException("The application does not have permission to this drive or directory! Please change the Path.");
                    }
                    catch (IOException)
                    {
                        readerSign.Close();
                        throw new SignatureException("Can't write in the selected drive or directory! Please change the Path.");
                    }
                    int pageNumber = intSigPage;
                    if (pageNumber <= 0 || pageNumber > readerSign.NumberOfPages)
                    {
                        readerSign.Close();
                        throw new SignatureException("The page to sign does not exist");
                    }
                    bool hasSignatures = readerSign.AcroFields.GetSignatureNames().Count > 0;
                    PdfStamper stamper = PdfStamper.CreateSignature(readerSign, fout, '\0', null, true);
                    // Sample text replaces the certificate description, since a preview fetches no
                    // certificate.
                    string desc = GetSampleSignerInfo("");
                    PdfSignatureAppearance sap = stamper.SignatureAppearance;
                    sap.SetVisibleSignature(new iTextSharp.text.Rectangle(intSigPositionX, intSigPositionY, intSigPositionX + intSigWidth, intSigPositionY + intSigHeight), pageNumber, sap.GetNewSigName());
                    sap.SignatureRenderingMode = sigAppearance;
                    sap.SignDate = System.DateTime.Now;
                    // A fixed reason, since there is no certificate to describe.
                    sap.Reason = "Chờ ký số!";
                    sap.Location = LicenseContents.Factory;
                    sap.Contact = LicenseContents.SIGNCONTACT;
                    sap.Acro6Layers = true;
                    if (!hasSignatures)
                    {
                        sap.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
                    }
                    float fontSize = 5;
                    byte[] fontBytes = Properties.Resources.times;
                    BaseFont baseFont = BaseFont.CreateFont("Times.ttf", BaseFont.IDENTITY_H, true, true, fontBytes, null);
                    baseFont.Subset = true;
                    iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(intSigPositionX, intSigPositionY, intSigPositionX + intSigWidth, intSigPositionY + intSigHeight);
                    Font layer2Font;
                    if (sigAppearance != PdfSignatureAppearance.RenderingMode.DESCRIPTION && imgSig != null)
                    {
                        // X509 and Image Sig
                        sap.SignatureGraphic = iTextSharp.text.Image.GetInstance(imgSig, imgSig.RawFormat);
                    }
                    layer2Font = new Font(baseFont, fontSize - 1, intFontStyle == 0 ? 0 : 2);
                    fontSize = ColumnText.FitText(layer2Font, desc, rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                    sap.Layer2Text = desc;
                    sap.Layer2Font = layer2Font;
                    if (intFontSize == 0)
                    {
                        SetSigPosition(sap, rect, 0);
                    }
                    else
                    {
                        SetSigPositionWithFontSize(sap, rect, intFontSize, intFontStyle, 0);
                    }
                    // empty signature                     
                    try
                    {
                        IExternalSignatureContainer external = new com.itextpdf.text.pdf.security.ExternalBlankSignatureContainer(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED);
                        // SignExternalContainer reserves the gap and closes the appearance; the
                        // blank container puts no signature bytes into it.
                        MakeSignature.SignExternalContainer(sap, external, 10);
                    }
                    catch (Exception ex_signer)
                    {
                        // The same message mapping as in SignPDF is applied to any failure of the
                        // blank container step.
                        LogUtil.Error(new Exception("Phiên ký bị lỗi", ex_signer));
                        if (ex_signer.Message.Contains("Expected 'SignatureValue'"))
                            throw new SignatureException("Phiên ký bị từ chối, phiên ký bị vô hiệu");
                        else if (ex_signer.Message.Contains("resulted in fault"))
                            throw new SignatureException("Hệ thống CA chưa sẵn sàng hoặc quá tải. Vui lòng thử lại sau");
                        else if (ex_signer.Message.Contains("XML response 22"))
                            throw new SignatureException("Thuê bao chưa trả lời yêu cầu ký số. Vui lòng thử lại sau");
                        else
                            throw new SignatureException("Yêu cầu ký số bị từ chối. Vui lòng kiểm tra lại thông tin ký số hoặc thử lại sau");
                    }
                }
            }
            catch (Exception ex)
            {
                if (fout != null)
                {
                    fout.Close(); // Close output file to be able to remove it
                }
                if (File.Exists(pdfOutputPath))
                {
                    try
                    {
                        File.Delete(pdfOutputPath);
                    }
                    catch { }
                }
                throw ex;
            }
            finally
            {
                if (fout != null)
                {
                    fout.Close();
                }
            }
        }

        /// <summary>
        /// First half of two-step signing. It runs input checks like CheckProperties but without
        /// the message check, then CheckMSSPproperties, CheckSignerCert and calcSigApproveLoc. It
        /// writes OutputPdf with the box, an empty signature field and a reserved gap, then digests
        /// the file around the gap. It builds the authenticated attributes for the signer
        /// certificate alone and derives a validation code from them. The returned ValidationInfo
        /// carries what SignFinal needs, and OutputPdf must stay unchanged until then, since the
        /// digest covers it.
        /// </summary>
        public ValidationInfo CalculateVC()
        {
            if (string.IsNullOrEmpty(pdfInputPath) || string.IsNullOrEmpty(pdfOutputPath))
            {
                throw new ArgumentException("Thuộc tính InputPdf và OutputPdf không được để trống");
            }
            // check phone number
            if (string.IsNullOrEmpty(strPhone))
            {
                throw new ArgumentException("Số điện thoại không được để trống");
            }           
            // if display signature image
            if (sigAppearance != iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION &&
                sigAppearance != iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION)
            {
                if (imgSig == null)
                {
                    throw new ArgumentException("Ảnh chữ ký không được để trống");
                }
            }
            if (!IsPDF(pdfInputPath))
            {
                throw new ArgumentException("Không xác định được loại file cần ký");
            }

            // check the device information and get certificate
            CheckMSSPproperties();
            // check the certificate if valid            
            CheckSignerCert();
            // locate the position of sig box
            calcSigApproveLoc();

            ValidationInfo vi = new ValidationInfo();
            
            FileStream fout = null;
            try
            {
                lock (sync_instance)
                {
                    X509CertificateParser cp = new X509CertificateParser();
                    // Only the signer certificate goes into the CMS here, not the CertChecker
                    // chain; SignFinal rebuilds the same one-entry list from
                    // ValidationInfo.SignerCert so that the attributes match.
                    X509Certificate[] cbc = new X509Certificate[] { cp.ReadCertificate(signerCert.RawData) };
                    PdfReader readerSign = new PdfReader(pdfInputPath);
                    if (readerSign.IsEncrypted())
                    {
                        readerSign.Close();
                        throw new SignatureException("The document you are to sign is encrypted! Please decrypt it.");
                    }
                    try
                    {
                        fout = new FileStream(pdfOutputPath, FileMode.Create);
                    }
                    catch (System.Security.SecurityException)
                    {
                        readerSign.Close();
                        throw new SignatureException("The application does not have permission to this drive or directory! Please change the Path.");
                    }
                    catch (IOException)
                    {
                        readerSign.Close();
                        throw new SignatureException("Can't write in the selected drive or directory! Please change the Path.");
                    }
                    int pageNumber = intSigPage;
                    if (pageNumber <= 0 || pageNumber > readerSign.NumberOfPages)
                    {
                        readerSign.Close();
                        throw new SignatureException("The page to sign does not exist");
                    }
                    bool hasSignatures = readerSign.AcroFields.GetSignatureNames().Count > 0;
                    PdfStamper stamper = PdfStamper.CreateSignature(readerSign, fout, '\0', null, true);
                    CertInfo cert = new CertInfo(signerCert.RawData);
                    string desc = GetSignerInfo("");
                    PdfSignatureAppearance sap = stamper.SignatureAppearance;
                    // The field name is kept so that SignFinal can find this signature dictionary
                    // in the temp file.
                    String name = sap.GetNewSigName();
                    sap.SetVisibleSignature(new iTextSharp.text.Rectangle(intSigPositionX, intSigPositionY, intSigPositionX + intSigWidth, intSigPositionY + intSigHeight), pageNumber, name);
                    sap.SignatureRenderingMode = sigAppearance;
                    sap.SignDate = System.DateTime.Now;
                    sap.Reason = string.IsNullOrEmpty(strReason) ? string.Format("Ký X.509 {0}", cert.ToString()) : strReason;                   
                    sap.Location = LicenseContents.Factory;
                    sap.Contact = LicenseContents.SIGNCONTACT;
                    sap.Acro6Layers = true;
                    if (!hasSignatures)
                    {
                        sap.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
                    }
                    float fontSize = 5;
                    byte[] fontBytes = Properties.Resources.times;
                    BaseFont baseFont = BaseFont.CreateFont("Times.ttf", BaseFont.IDENTITY_H, true, true, fontBytes, null);
                    baseFont.Subset = true;
                    iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(intSigPositionX, intSigPositionY, intSigPositionX + intSigWidth, intSigPositionY + intSigHeight);
                    Font layer2Font;
                    if (sigAppearance != PdfSignatureAppearance.RenderingMode.DESCRIPTION && imgSig != null)
                    {
                        // X509 and Image Sig
                        sap.SignatureGraphic = iTextSharp.text.Image.GetInstance(imgSig, imgSig.RawFormat);
                    }
                    layer2Font = new Font(baseFont, fontSize - 1, intFontStyle == 0 ? 0 : 2);
                    fontSize = ColumnText.FitText(layer2Font, desc, rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                    sap.Layer2Text = desc;
                    sap.Layer2Font = layer2Font;
                    if (intFontSize == 0)
                    {
                        SetSigPosition(sap, rect, 0);
                    }
                    else
                    {
                        SetSigPositionWithFontSize(sap, rect, intFontSize, intFontStyle, 0);
                    }                   
                    try
                    {
                        // Space reserved for the final signature: 8192 bytes, or 12288 with a TSA;
                        // SignFinal recovers this size from the gap in the ByteRange.
                        int estimateSize = 8192;
                        if (!string.IsNullOrEmpty(strTsaUrl))
                        {
                            estimateSize += 4096;
                        }
                        IExternalSignatureContainer external = new com.itextpdf.text.pdf.security.ExternalBlankSignatureContainer(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED);
                        // SignExternalContainer reserves the gap and writes the whole temp file;
                        // the range stream digested next comes from this finished layout.
                        MakeSignature.SignExternalContainer(sap, external, estimateSize);
                        // Calc Hash 1 
                        byte[] fileHash = DigestAlgorithms.Digest(sap.GetRangeStream(), DefaultHashAlgorithm);
                        // Calc Hash 2
                        byte[] buf = new PdfPKCS7(null, cbc, DefaultHashAlgorithm, false).getAuthenticatedAttributeBytes(fileHash, null, null, CryptoStandard.CMS);
                        // Calc VC
                        DerObjectIdentifier oid = new DerObjectIdentifier(DigestAlgorithms.GetAllowedDigests(DefaultHashAlgorithm));
                        // A DER DigestInfo is built from the hash OID with a NULL parameter and a
                        // fresh hash of buf.
                        Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier algID = new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(oid, DerNull.Instance);
                        IDigest digester = DigestUtilities.GetDigest(oid);
                        byte[] digest = new byte[digester.GetDigestSize()];
                        digester.BlockUpdate(buf, 0, buf.Length);
                        digester.DoFinal(digest, 0);
                        // buf is hashed once more for the code, while SecondDigest keeps the
                        // unhashed attribute bytes that SignFinal hands to the signer.
                        string vc = MSSP_Signature.calculateVC(new Org.BouncyCastle.Asn1.X509.DigestInfo(algID, digest).GetDerEncoded(), ValidationCodeLength);
                        // Digest is the file hash that GetEncodedPKCS7 needs again, SecondDigest
                        // holds the bytes the signer signs, and TempFileName is the file that
                        // SignFinal patches.
                        vi = new ValidationInfo { ValicationCode = vc, FieldName = name, Digest = fileHash,
                            SecondDigest = buf, FileName = pdfInputPath, TempFileName = pdfOutputPath, SignerCert = signerCert.RawData };
                    }
                    catch (Exception ex_signer)
                    {
                        LogUtil.Error(new Exception("Phiên ký bị lỗi", ex_signer));
                        // Only this one message is mapped to a new exception. Other failures are
                        // thrown on as they are, so the output file is removed below.
                        if (ex_signer.Message.Contains("XML response 22"))
                            throw new SignatureException("Thuê bao chưa trả lời yêu cầu ký số. Vui lòng thử lại sau");
                        throw;
                    }
                }

            }
            catch (Exception ex)
            {
                if (fout != null)
                {
                    fout.Close(); // Close output file to be able to remove it
                }
                if (File.Exists(pdfOutputPath))
                {
                    try
                    {
                        File.Delete(pdfOutputPath);
                    }
                    catch { }
                }
                throw ex;
            }
            finally
            {
                if (fout != null)
                {
                    fout.Close();
                }
            }
            return vi;

        }

        /// <summary>
        /// Second half of two-step signing. It signs vi.SecondDigest through the external signer,
        /// encodes the PKCS#7 for vi.Digest, and copies the temp file to OutputPdf with the hex
        /// signature written into the reserved gap. Every other byte stays the same, so the stored
        /// digest still matches. The external signer is built from this instance's phone, message,
        /// mode and Cert, while the certificate embedded in the CMS comes from vi.SignerCert.
        /// </summary>
        public void SignFinal(ValidationInfo vi)
        {
            if (string.IsNullOrEmpty(strPhone))
            {
                throw new ArgumentException("Số điện thoại không được để trống");
            }
            if (string.IsNullOrEmpty(strMessageToBeDisplayed))
            {
                throw new ArgumentException("Nội dung hiển thị cần ký không được để trống");
            }
            if (string.IsNullOrEmpty(vi.FieldName))
            {
                throw new SignatureException("Mã kiểm soát [FieldName] không được để trống");
            }
            if (!File.Exists(vi.TempFileName))
            {
                throw new SignatureException("Không tồn tại file tạm");
            }
            PdfReader readerSign = null;
            FileStream fout = null;
            // When OutputPdf is the temp file itself, the output is written beside it and moved
            // over it once whole, so the file being read is neither truncated nor lost on failure.
            string outputPath = Path.GetFullPath(pdfOutputPath) == Path.GetFullPath(vi.TempFileName) ? pdfOutputPath + ".signing" : pdfOutputPath;
            try
            {
                X509CertificateParser cp = new X509CertificateParser();
                X509Certificate[] cbc = new X509Certificate[] { cp.ReadCertificate(vi.SignerCert) };
                readerSign = new PdfReader(vi.TempFileName);
                try
                {
                    fout = new FileStream(outputPath, FileMode.Create);
                }
                catch (System.Security.SecurityException)
                {
                    throw new SignatureException("The application does not have permission to this drive or directory! Please change the Path.");
                }
                catch (IOException)
                {
                    throw new SignatureException("Can't write in the selected drive or directory! Please change the Path.");
                }

                AcroFields af = readerSign.AcroFields;
                // The field must exist and its signature must be the last one, covering the whole
                // file; otherwise patching the gap would break the content after it.
                PdfDictionary sigDict = af.GetSignatureDictionary(vi.FieldName);
                if (sigDict == null)
                    throw new DocumentException("No field");
                if (!af.SignatureCoversWholeDocument(vi.FieldName))
                    throw new DocumentException("Not the last signature");

                // ByteRange must hold four numbers starting at 0: [0, a, b, c] covers bytes 0 to
                // a-1 and b to b+c-1, with the gap lying between a and b.
                PdfArray b = sigDict.GetAsArray(PdfName.BYTERANGE);
                long[] gaps = b.AsLongArray();
                if (b.Size != 4 || gaps[0] != 0)
                    throw new DocumentException("Single exclusion space supported");
                // A view over the temp file's bytes, used to copy the two signed ranges unchanged
                // around the new gap.
                IRandomAccessSource readerIrasSign = readerSign.SafeFile.CreateSourceView();
                // Same certificate list, hash and CMS options as in CalculateVC, so
                // GetEncodedPKCS7 rebuilds authenticated attributes identical to vi.SecondDigest,
                // which the signature below covers.
                PdfPKCS7 sgn = new PdfPKCS7(null, cbc, DefaultHashAlgorithm, false);
                IExternalSignature sigSigner = null;
                if (blnMSSPMode)
                {
                    if (mssp == null)
                    {
                        mssp = new MSSP_API(strAPID, strAPPWD, strAPCertPath, strAPCertPassword);
                    }
                    sigSigner = new MSSP_Signature(strPhone, mssp, strMessageToBeDisplayed, signerCert, DefaultHashAlgorithm);
                }
                else
                {
                    sigSigner = new APSignature(strPhone, strMessageToBeDisplayed, signerCert, DefaultHashAlgorithm);
                }
                ITSAClient tsc = null;
                if (!string.IsNullOrEmpty(strTsaUrl))
                {
                    tsc = new TSAClientBouncyCastle(strTsaUrl, null, null, 4096, DefaultHashAlgorithm);
                }
                // The stored attribute bytes are signed; the document is not hashed again, so the
                // temp file must still match vi.Digest.
                byte[] extSignature = sigSigner.Sign(vi.SecondDigest);
                sgn.SetExternalDigest(extSignature, null, sigSigner.GetEncryptionAlgorithm());
                // No OCSP or CRL data is passed, which matches the nulls CalculateVC used when it
                // built the attributes; a TSA token, if configured, is added on top.
                byte[] encodedSig = sgn.GetEncodedPKCS7(vi.Digest, tsc, null, null, CryptoStandard.CMS);
                // The gap includes '<' and '>', hence the -2, and the rest must be an even count
                // of hex characters. With CalculateVC's 8192 bytes the gap is 16386 long, which
                // gives 16384 hex characters, or 8192 bytes.
                int spaceAvailable = (int)(gaps[2] - gaps[1]) - 2;
                if ((spaceAvailable & 1) != 0) throw new DocumentException("Gap is not a multiple of 2");
                spaceAvailable /= 2;
                if (spaceAvailable < encodedSig.Length)
                    throw new DocumentException("Not enough space");
                // Copies bytes 0 through a, that is, the first range plus the '<' that opens the
                // gap.
                StreamUtil.CopyBytes(readerIrasSign, 0, gaps[1] + 1, fout);
                ByteBuffer bb = new ByteBuffer(spaceAvailable * 2);
                foreach (byte b1 in encodedSig)
                {
                    bb.AppendHex(b1);
                }
                // The unused part of the gap is filled with '0' characters, so the file length and
                // the ByteRange offsets stay unchanged: 3000 signature bytes in an 8192-byte gap
                // leave 10384 zeros.
                int len = (spaceAvailable - encodedSig.Length) * 2;

                for (int k = 0; k < len; ++k)
                    bb.Append((byte)'0');

                bb.WriteTo(fout);
                // Resumes at b - 1, the closing '>', and copies c + 1 bytes to the end of the
                // second range.
                StreamUtil.CopyBytes(readerIrasSign, gaps[2] - 1, gaps[3] + 1, fout);
                // Both handles are closed first, because the temp file is replaced here and
                // nothing may still hold it open.
                if (outputPath != pdfOutputPath)
                {
                    fout.Close();
                    readerSign.Close();
                    File.Delete(pdfOutputPath);
                    File.Move(outputPath, pdfOutputPath);
                }
            }
            catch (Exception ex)
            {
                if (fout != null)
                {
                    fout.Close(); // Close output file to be able to remove it
                }
                if (File.Exists(outputPath))
                {
                    try
                    {
                        File.Delete(outputPath);
                    }
                    catch { }
                }
                throw ex;
            }
            finally
            {
                if (readerSign != null)
                {
                    readerSign.Close();
                }                
                if (fout != null)
                {
                    fout.Close();
                }
            }
        }

        /// <summary>
        /// Signs at a page and rectangle given by the caller instead of searching the text. The
        /// checks run first, so a failure leaves the stored position and size untouched. After
        /// that, the new width and height stay on the instance for later calls, and a page outside
        /// the document is refused by SignPDF.
        /// </summary>
        public void SignLoc(int iPage, int llx, int lly, int iWidth, int iHeight)
        {
            CheckProperties();            
            CheckMSSPproperties();
            CheckSignerCert();

            intSigPage = iPage;
            intSigPositionX = llx;
            intSigPositionY = lly;
            intSigWidth = iWidth;
            intSigHeight = iHeight;

            SignPDF();
        }
    }
}
