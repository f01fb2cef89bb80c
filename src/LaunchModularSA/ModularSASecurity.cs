/*
 * Assembles key material from split, masked pieces and uses it to encrypt option data with AES and
 * to derive HMAC-SHA1 authorization codes. Each key name needs a header, a forward and a reverse
 * entry, which the static constructors of ModularSAReporting, ModularKeyStorage and
 * ModularSASecurity, plus the first ModularSASecurity instance, register into ModularKeyStorage.
 * TryGetKey finds the three parts by re-masking the plain name with each entry class's own mask
 * and passes them to KeyDemangler. ModularSASecurity calls TryGetKey on every encrypt, decrypt or
 * authorization request, so all parts of a name must be registered before its first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Xsa.SystemConfig;
using LaunchUtilities;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Each type in this file carries this same demand, so callers up the stack must be strong-name
    /// signed with the public key held in DemandedPublicKey.
    /// </summary>
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(
        System.Security.Permissions.SecurityAction.Demand,
        PublicKey = ModularKeyEntry.DemandedPublicKey)]
    internal abstract class ModularKeyEntry
    {
        /// <summary>
        /// Must stay a const because the attribute arguments in this file reference it.
        /// </summary>
        internal const string DemandedPublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8";
        
        private string _mangledName;

        /// <summary>
        /// Only the masked hex form of the name is kept; each subclass passes its own static mask,
        /// so the same plain name yields a different Name in each entry class.
        /// </summary>
        internal ModularKeyEntry(string name, int keyMask)
        {
            _mangledName = ModularKeyStorage.MangleString(name, keyMask);
        }

        /// <summary>
        /// Serves as the dictionary key in ModularKeyStorage; TryGetKey rebuilds it from the plain
        /// name and the matching class's KeyMask.
        /// </summary>
        public string Name { get { return _mangledName; } }

        public override string ToString()
        {
            return string.Format("{0}[{1}]", this.GetType().Name, _mangledName);
        }
    }

    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(
        System.Security.Permissions.SecurityAction.Demand,
        PublicKey = ModularKeyEntry.DemandedPublicKey)]
    internal sealed class ModularKeyForwardEntry : ModularKeyEntry
    {
        /// <summary>
        /// One mask per entry class, drawn once when the type initializes; it masks both the Name
        /// and the stored pieces, and DeMangleKeyPieces reads it back through KeyMask.
        /// </summary>
        static private readonly int _keyMask = KeyMangler.GenericRandomSequence.Next();
        private int[] _keyIF;
        private byte[] _keyBF;

        internal ModularKeyForwardEntry(string name, int[] keyIF, byte[] keyBF, int keymask)
            : base(name, _keyMask)
        {
            // The caller's pieces arrive masked with the caller's keymask; they are mangled again
            // with that mask and then with this class's mask, and DeMangleKeyPieces later applies
            // this class's mask once more, so every mask is applied in pairs.
            _keyIF = KeyMangler.MangleIntegers(KeyMangler.MangleIntegers(keyIF, keymask), _keyMask);
            _keyBF = KeyMangler.MangleBytes(KeyMangler.MangleBytes(keyBF, keymask), _keyMask);
        }

        // Storage of well known keys
        static internal readonly string OptionEncoding = "Options";
        /// <summary>
        /// These plain names must equal the strings ModularKeyStorage passes to TryGetKey, because
        /// entries are found only by masking the same text again.
        /// </summary>
        static internal readonly string AuthCodeWrite = "Write";

        #region Accessors that demangle 
        // these name mappings help to locate where this would be used with external util main %K %B
        static internal int KeyMask { get { return _keyMask; } }
        /// <summary>
        /// Returns the stored array itself, still carrying this class's mask; DeMangleKeyPieces
        /// mangles it with KeyMask before use.
        /// </summary>
        internal int[] KeyIF { get { return _keyIF; } }
        internal byte[] KeyBF { get { return _keyBF; } }
        #endregion
    }

    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(
        System.Security.Permissions.SecurityAction.Demand,
        PublicKey = ModularKeyEntry.DemandedPublicKey)]
    internal sealed class ModularKeyReverseEntry : ModularKeyEntry
    {
        // Storage of well known keys
        static internal readonly string OptionEncoding = "Options";
        static internal readonly string AuthCodeWrite = "Write";

        static private readonly int _keyMask = KeyMangler.GenericRandomSequence.Next();
        private int[] _keyIR;
        private byte[] _keyBR;

        internal ModularKeyReverseEntry(string name, int[] keyIR, byte[] keyBR, int keymask)
            : base(name, _keyMask)
        {
            // Same paired-mask scheme as the forward entry: the caller's mask twice, then this
            // class's mask, which DeMangleKeyPieces applies again.
            _keyIR = KeyMangler.MangleIntegers(KeyMangler.MangleIntegers(keyIR, keymask), _keyMask);
            _keyBR = KeyMangler.MangleBytes(KeyMangler.MangleBytes(keyBR, keymask), _keyMask);
        }

        #region Accessors that demangle 
        // these name mappings help to locate where this would be used with external util main %K %B
        static internal int KeyMask { get { return _keyMask; } }
        internal int[] KeyIR { get { return _keyIR; } }
        internal byte[] KeyBR { get { return _keyBR; } }
        #endregion
    }

    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(
        System.Security.Permissions.SecurityAction.Demand,
        PublicKey = ModularKeyEntry.DemandedPublicKey)]
    internal sealed class ModularKeyHeaderEntry : ModularKeyEntry
    {
        // Storage of well known keys
        static internal readonly string AuthCodeWrite = "Write";
        static internal readonly string OptionEncoding = "Options";

        static private readonly int _keyMask = KeyMangler.GenericRandomSequence.Next();
        private int[] _keyHI;

        internal ModularKeyHeaderEntry(string name, int[] keyHI, int keymask)
            : base(name, _keyMask)
        {
            // The header holds only an integer piece, which becomes the first element of the list
            // built in DeMangleKeyPieces.
            _keyHI = KeyMangler.MangleIntegers(KeyMangler.MangleIntegers(keyHI, keymask), _keyMask);
        }

        #region Accessors that demangle 
        // these name mappings help to locate where this would be used with external util main %K %B
        static internal int KeyMask { get { return _keyMask; } }
        internal int[] KeyHI { get { return _keyHI; } }
        #endregion
    }

    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(
        System.Security.Permissions.SecurityAction.Demand,
        PublicKey = ModularKeyEntry.DemandedPublicKey)]
    internal static class ModularKeyStorage
    {
        /*
         * Locations for manglings are mostly outside this package: In Xsa.SystemConfig.
         * 
         * special case, where to locate this particular mangling isn't exactly worked out.
         * 
         * This guy is here to keep things well hidden so that M-SA's license
         * can't be spoofed to accomplish license lockout.
        */
        internal const string OptionEncoding = "Options";
        /// <summary>
        /// Must match the entry classes' OptionEncoding and AuthCodeWrite strings; SetupAlgorithm
        /// looks up OptionEncoding, and ModuleSS callers pass AuthCodeWrite to
        /// CreateAuthorizationCode.
        /// </summary>
        internal const string AuthCodeWrite = "Write";
        /// <summary>
        /// Mask and built-in forward pieces for the options key, registered by the static
        /// constructor below.
        /// </summary>
        static private readonly int KeyMask = KeyMangler.GenericRandomSequence.Next();
        static private readonly int[] OptionEncodingKeyIF = KeyMangler.MangleIntegers(MangledKeyConstants.Key6_IF, KeyMask);
        static private readonly byte[] OptionEncodingKeyBF = KeyMangler.MangleBytes(MangledKeyConstants.Key6_BF, KeyMask);

        /// <summary>
        /// Serializes the Add methods, which run from several static constructors and from the
        /// first ModularSASecurity instance.
        /// </summary>
        static private object _stateLock = new Object();
        /// <summary>
        /// Each dictionary is keyed by the masked Name and holds at most one entry per name; a key
        /// is usable only when all three dictionaries hold that name.
        /// </summary>
        static Dictionary<string, ModularKeyHeaderEntry> _keyHeaderEntries = new Dictionary<string, ModularKeyHeaderEntry>();
        static Dictionary<string, ModularKeyForwardEntry> _keyForwardEntries = new Dictionary<string, ModularKeyForwardEntry>();
        static Dictionary<string, ModularKeyReverseEntry> _keyReverseEntries = new Dictionary<string, ModularKeyReverseEntry>();

        #region static 'constructor'
        /// <summary>
        /// Runs before any Add method or TryGetKey executes, so the built-in options forward entry
        /// exists before ModularSAReporting's static constructor adds the options header.
        /// </summary>
        static ModularKeyStorage()
        {
            // encode options is built in -- > and should only need to be added once
            AddForwardEntry(ModularKeyForwardEntry.OptionEncoding, OptionEncodingKeyIF, OptionEncodingKeyBF, KeyMask);
        }
        #endregion

        #region public authorization entries
        static internal void AddForwardEntry(string name, int[] keyIF, byte[] keyBF, int keymask)
        {
            lock (_stateLock)
            {
                ModularKeyForwardEntry keyEntry = new ModularKeyForwardEntry(name, keyIF, keyBF, keymask);
                // A duplicate name is ignored, not replaced: the first registration wins, which
                // lets repeated setup call this without error.
                if (_keyForwardEntries.ContainsKey(keyEntry.Name))
                {
                    return;
                }
                _keyForwardEntries.Add(keyEntry.Name, keyEntry);
            }
        }

        static internal void AddHeaderEntry(string name, int[] keyHI, int keymask)
        {
            lock (_stateLock)
            {
                ModularKeyHeaderEntry keyEntry = new ModularKeyHeaderEntry(name, keyHI, keymask);
                // Same first-wins rule as AddForwardEntry, for header pieces.
                if (_keyHeaderEntries.ContainsKey(keyEntry.Name))
                {
                    return;
                }
                _keyHeaderEntries.Add(keyEntry.Name, keyEntry);
            }
        }

        static internal void AddReverseEntry(string name, int[] keyIR, byte[] keyBR, int keymask)
        {
            lock (_stateLock)
            {
                ModularKeyReverseEntry keyEntry = new ModularKeyReverseEntry(name, keyIR, keyBR, keymask);
                // Same first-wins rule as AddForwardEntry, for reverse pieces.
                if (_keyReverseEntries.ContainsKey(keyEntry.Name))
                {
                    return;
                }
                _keyReverseEntries.Add(keyEntry.Name, keyEntry);
            }
        }
        #endregion

        #region key managmement
        /// <summary>
        /// The ASCII bytes of value are mangled with keymask and each result byte is written as two
        /// uppercase hex digits, so bytes 0x0A, 0xFF become "0AFF".
        /// </summary>
        static internal string MangleString(string value, int keymask)
        {
            byte[] bytes = ASCIIEncoding.ASCII.GetBytes(value);
            StringBuilder mangle = new StringBuilder();
            foreach (byte b in KeyMangler.MangleBytes(bytes, keymask))
            {
                mangle.Append(b.ToString("X2"));
            }
            return mangle.ToString();
        }


        static internal bool TryGetKey(string name, int keymask, out byte[] key)
        {
            // key is set first so callers receive an empty, non-null array whenever false is
            // returned.
            key = new byte[0];

            // Each part is found by masking the plain name with that entry class's mask; any
            // missing part returns false, for example "Write" before the first ModularSASecurity
            // instance has added its header entry.
            string MagleName = MangleString(name, ModularKeyHeaderEntry.KeyMask);
            if (!_keyHeaderEntries.ContainsKey(MagleName))
            {
                return false;
            }

            ModularKeyHeaderEntry he = _keyHeaderEntries[MagleName];

            MagleName = MangleString(name, ModularKeyForwardEntry.KeyMask);
            if (!_keyForwardEntries.ContainsKey(MagleName))
            {
                return false;
            }

            ModularKeyForwardEntry fe = _keyForwardEntries[MagleName];

            MagleName = MangleString(name, ModularKeyReverseEntry.KeyMask);
            if (!_keyReverseEntries.ContainsKey(MagleName))
            {
                return false;
            }

            ModularKeyReverseEntry re = _keyReverseEntries[MagleName];

            // The result is masked with the caller's keymask; callers mangle it with that same
            // keymask before use.
            key = DeMangleKeyPieces(he, fe, re, keymask);
            return true;
        }
        #endregion

        #region crypto helpers
        static private byte[] DeMangleKeyPieces(ModularKeyHeaderEntry he, ModularKeyForwardEntry fe, ModularKeyReverseEntry re, int keymask)
        {
            // Mixed int[] and byte[] pieces go into one object list in a fixed order, header ints,
            // forward ints, reverse bytes, forward bytes, reverse ints, and DemangleKey receives
            // them in that order.
            List<Object> keyPieces = new List<object>();

            /* 
              BFIR -- built in N{'FO','LO',...}
              IRBR -- built in no options {'WO','RO',...} !!! pun intended !!!
              IFFO -- built in M{'FO','LO',...}
           */

            keyPieces.Add(KeyMangler.MangleIntegers(he.KeyHI, ModularKeyHeaderEntry.KeyMask));
            // Each piece is mangled with its entry class's mask, pairing the mask applied in that
            // entry's constructor.
            keyPieces.Add(KeyMangler.MangleIntegers(fe.KeyIF, ModularKeyForwardEntry.KeyMask));
            keyPieces.Add(KeyMangler.MangleBytes(re.KeyBR, ModularKeyReverseEntry.KeyMask));
            keyPieces.Add(KeyMangler.MangleBytes(fe.KeyBF, ModularKeyForwardEntry.KeyMask));
            keyPieces.Add(KeyMangler.MangleIntegers(re.KeyIR, ModularKeyReverseEntry.KeyMask));

            // The assembled key leaves masked with the caller's per-call keymask.
            return KeyMangler.MangleBytes(KeyDemangler.DemangleKey(keyPieces), keymask);
        }
        #endregion
    }

    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(
        System.Security.Permissions.SecurityAction.Demand,
        PublicKey = ModularKeyEntry.DemandedPublicKey)]
    sealed class ModularSASecurity : ModularSAReportingUser
    {
        #region Key Manglings

        /*
         * This module's Security is not exposed and its data needs
         * to be stored out of range of spoofing.
         * 
         * A hard coded cookie for the file path name would be a giveaway,
         * wherever encapsulated, so it is obscured here.
         * 
         * The user name is also retrievable from the operating system,
         * and whose value would be easy to guess so this too is obscured.
         */
        static private readonly int KeyMask = KeyMangler.GenericRandomSequence.Next();
        // Options encoding...
        static private readonly int[] OptionEncodingKeyIR = KeyMangler.MangleIntegers(MangledKeyConstants.Key6_IR, KeyMask);
        /// <summary>
        /// Reverse pieces for the options and write keys, masked with this class's mask and
        /// registered by the static constructor.
        /// </summary>
        static private readonly byte[] OptionEncodingKeyBr = KeyMangler.MangleBytes(MangledKeyConstants.Key6_BR, KeyMask);
        // Write ...
        static private readonly int[] AuthWriteKeyIR = KeyMangler.MangleIntegers(MangledKeyConstants.Key4_IR, KeyMask);
        static private readonly byte[] AuthWriteKeyBr = KeyMangler.MangleBytes(MangledKeyConstants.Key4_BR, KeyMask);

        /// <summary>
        /// An instance field, but only the first constructed instance registers it, guarded by
        /// _keysInitialized.
        /// </summary>
        private readonly int[] AuthWriteKeyHI = KeyMangler.MangleIntegers(MangledKeyConstants.Key4_HI, KeyMask);

        #endregion

        /// <summary>
        /// Byte length of an HMAC-SHA1 hash; CreateAuthorizationCode reads its last four bytes,
        /// indices 16 to 19.
        /// </summary>
        private const int HashCodeSize = 20;

        /// <summary>
        /// Becomes true once the write header entry is added, so later instances skip registration;
        /// it is read and set only under _staticInitLock.
        /// </summary>
        static private bool _keysInitialized = false;
        static private object _staticInitLock = new object();
        #region Setup Keys
        /// <summary>
        /// Adds the reverse pieces for both keys; the write key still needs the header entry that
        /// the first instance constructor adds.
        /// </summary>
        static ModularSASecurity()
        {
            #region Key Mappings
            // Make sure Option Encoding Key got added before Storage is used.
            ModularKeyStorage.AddReverseEntry(ModularKeyReverseEntry.OptionEncoding, OptionEncodingKeyIR, OptionEncodingKeyBr, KeyMask);
            ModularKeyStorage.AddReverseEntry(ModularKeyReverseEntry.AuthCodeWrite, AuthWriteKeyIR, AuthWriteKeyBr, KeyMask);
            #endregion
        }
        #endregion

        /// <summary>
        /// Serial and model form the AES IV in SetupAlgorithm, so the same options encrypt
        /// differently for each module.
        /// </summary>
        private string _modelNumber;
        private string _serialNumber;

        public ModularSASecurity(string moduleModelNum, string moduleSerialNum)
        {
            _modelNumber = moduleModelNum;
            _serialNumber = moduleSerialNum;

            if (ModularSAReporting.DebugSwitch.TraceInfo)
            {
                DebugReportMessage(string.Format("Created with module model {0} and serial number {1}", _modelNumber, _serialNumber));
            }

            // Makes the check and the registration one step when several instances are built at
            // once.
            lock (_staticInitLock)
            {
                if (!_keysInitialized)
                {
                    // don't need unique security per module
                    ModularKeyStorage.AddHeaderEntry(ModularKeyHeaderEntry.AuthCodeWrite, AuthWriteKeyHI, KeyMask);
                    _keysInitialized = true;
                }
            }
        }

        /// <summary>
        /// Returns exactly size bytes: each position starts as its own index and is overwritten by
        /// initialBytes, and extra initial bytes are dropped. For size 4, {0xA0, 0xB0} gives {0xA0,
        /// 0xB0, 2, 3} and null gives {0, 1, 2, 3}.
        /// </summary>
        private byte[] CreateInitializedByteArray(int size, byte[] initialBytes)
        {
            if (initialBytes == null)
            {
                initialBytes = new byte[0];
            }
            byte[] key = new byte[size];
            for (int jj = 0; jj < key.Length; jj++)
            {
                key[jj] = (byte)jj;
            }
            int ii = 0;
            foreach (byte b in initialBytes)
            {
                if (ii < key.Length)
                {
                    key[ii] = b;
                }
                ii += 1;
            }
            return key;
        }

        /// <summary>
        /// Null or empty text returns an empty array without touching the key; a missing key or a
        /// stream exception is reported through ReportException and also returns an empty array.
        /// </summary>
        internal byte[] EncryptStringToBytes(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return new byte[0];
            }

            byte[] encrypted = new byte[0];

            //http://msdn.microsoft.com/en-us/library/system.security.cryptography.rijndaelmanaged.aspx

            using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
            {
                // SetupAlgorithm rebuilds the key and IV on every call, so each call needs the
                // options key to be registered.
                if (!SetupAlgorithm(aesAlg))
                {
                    ReportException("string to byte[] algorithm can't be initialized", new ArgumentException("key not set"));
                    return encrypted;
                }

                ICryptoTransform encryptor = aesAlg.CreateEncryptor();

                try
                {
                    // Encrypt the string to an array of bytes.
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {
                                //Write all data to the stream.
                                swEncrypt.Write(plainText);
                            }

                            // Read after the StreamWriter is disposed, which closes the
                            // CryptoStream and writes the final padded block; reading earlier
                            // would miss that block. MemoryStream.ToArray still works after the
                            // stream is closed.
                            encrypted = msEncrypt.ToArray();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReportException("string to byte[] algorithm exception", ex);
                }
            }
            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }
        /// <summary>
        /// Mirror of EncryptStringToBytes: null or empty input returns an empty string, and an
        /// exception from the streams, such as a padding error on corrupt data or a different key,
        /// is reported and leaves the empty string.
        /// </summary>
        internal string DecryptStringFromBytes(byte[] cipherText)
        {
            if (cipherText == null || cipherText.Length == 0)
            {
                return string.Empty;
            }

            // Declare the string used to hold
            // the decrypted text.
            string plainText = string.Empty;

            // Create an AES object
            // with the specified key and IV.
            using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
            {
                if (!SetupAlgorithm(aesAlg))
                {
                    ReportException("byte[] to string algorithm can't be initialized", new ArgumentException("key not set"));
                    return string.Empty;
                }

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                try
                {
                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            // StreamReader detects the UTF-8 that StreamWriter writes by default,
                            // so the round trip returns the original text.
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                //  and place them in a string.
                                plainText = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReportException("byte[] to string algorithm exception", ex);
                }
            }
            return plainText;
        }
        /// <summary>
        /// Returns false, leaving aesAlg unchanged, when the options key is unavailable. Otherwise
        /// the key is fitted to KeySize/8 bytes and the IV is the ASCII text serial*model fitted to
        /// BlockSize/8 bytes; serial "S1" and model "M2" give the five bytes of "S1*M2" followed by
        /// 5, 6, …, 15 for a 16-byte block.
        /// </summary>
        private bool SetupAlgorithm(AesCryptoServiceProvider aesAlg)
        {
            /*
             * key -- password protected, esque... this yields End User Side Data Security
             * IV  -- Module Asset Protected, esque... this yields Factory Tamper Protection
             */
            int keymask = KeyMangler.GenericRandomSequence.Next();
            // Receives the key still masked with keymask; the MangleBytes call below uses the same
            // mask.
            byte[] magleKey;
            if (!ModularKeyStorage.TryGetKey(ModularKeyStorage.OptionEncoding, keymask, out magleKey))
            {
                return false;
            }

            // CreateInitializedByteArray pads or truncates the key bytes to the algorithm's key
            // size.
            aesAlg.Key = CreateInitializedByteArray((aesAlg.KeySize / 8), KeyMangler.MangleBytes(magleKey, keymask));
            aesAlg.IV = CreateInitializedByteArray((aesAlg.BlockSize / 8), ASCIIEncoding.ASCII.GetBytes(string.Format("{0}*{1}", _serialNumber, _modelNumber)));

            return true;
        }

        /// <summary>
        /// Returns 0 when TryGetKey finds no key under validatorName; otherwise the HMAC-SHA1 of
        /// machine name, module name and challenge, cut to 32 bits.
        /// </summary>
        internal uint CreateAuthorizationCode(string moduleName, uint challenge, string validatorName)
        {
            // The host name is part of the hashed text, so the same module and challenge give
            // another code on another machine. The challenge is padded to ten digits, enough for
            // any uint: host "PC1", module "Rx" and challenge 42 give "PC1,Rx,0000000042".
            string hostMachine = Environment.MachineName;

            //Note: config name support to read and write options would have been better
            //      but might be more difficult to crack -- the risk is flash can be 
            //      exchanged from different modules of the same name where options
            //      don't have the same meaning.
            string unhashedString = string.Format("{0},{1},{2:0000000000}", hostMachine, moduleName, challenge);

            byte[] hashedBytes = new byte[0];
            int keymask = KeyMangler.GenericRandomSequence.Next();
            byte[] magleKey;
            // validatorName is a key name for TryGetKey, such as ModularKeyStorage.AuthCodeWrite.
            if (!ModularKeyStorage.TryGetKey(validatorName, keymask, out magleKey))
            {
                return 0;
            }

            using (HMACSHA1 hasher = new HMACSHA1(KeyMangler.MangleBytes(magleKey, keymask)))
            {
                // The text is hashed as UTF-16 bytes, so changing the encoding changes every code.
                hashedBytes = hasher.ComputeHash(Encoding.Unicode.GetBytes(unhashedString));
            }
            System.UInt32 authCode = 0;
            // Packs hash bytes 16 to 19 big-endian with shifts of 24, 16, 8 and 0 bits, so bytes
            // 12 34 56 78 give 0x12345678; the shifts never overlap, so += acts like OR.
            for (int ii = 16; ii < HashCodeSize; ii++)
            {
                authCode += (uint)(hashedBytes[ii]) << ((19 - ii) * 8);
            }
            // Logs the inputs at Info level, not the resulting code.
            DebugReportMessage(TraceLevel.Info, string.Format("{0}, {1}, {2}",
                moduleName, challenge, validatorName));
            return authCode;
        }
    }
}
