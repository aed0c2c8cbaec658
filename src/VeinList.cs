/*
 * Keeps a per-company set of staff vein templates, each stored as its own encrypted file. The
 * constructor derives an AES key and a file-name base from the pre-shared key with BCrypt, and
 * uses the company code's UTF-8 bytes as GCM associated data, so a file decrypts only under the
 * same key and company code. Save and Delete update both the disk and the in-memory list;
 * LoadAllData rebuilds the list from the directory. After each change mBIRList is rebuilt in list
 * order, so an index from matching against GetBIRList maps to a staff ID through GetStaffId.
 */
using MessagePack;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LandeTro
{
    class VeinList
    {
        readonly byte[] mKeyGenSalt = new byte[] {
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
        };
        readonly byte[] mFileBaseSalt = new byte[] {
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
        };
        private byte[] mAad;
        
        /// <summary>
        /// The first 16 bytes of the BCrypt output, used as an AES-128 key; null if the constructor
        /// returned early.
        /// </summary>
        private byte[] mKey;
        /// <summary>
        /// Mixed into each file-name hash together with the company code and the staff ID.
        /// </summary>
        private byte[] mFileBase;
        
        private string mLoginCompanyCode;
        private string mSaveDirectory = "";
        private RNGCryptoServiceProvider mRng = new RNGCryptoServiceProvider();
        private SHA256 mShaProvider = new SHA256CryptoServiceProvider();
        private List<VeinData> mVeinDataList = new List<VeinData>();
        /// <summary>
        /// Parallel to mVeinDataList: entry i is the BIR of the staff member at index i.
        /// </summary>
        private global::PalmSecure.DNET_BioAPI_BIR[] mBIRList = new global::PalmSecure.DNET_BioAPI_BIR[0];

        /// <summary>
        /// UTF8.GetBytes throws on a null company code. An empty code returns early and leaves
        /// mKey, mFileBase and mLoginCompanyCode null, so later Save calls fail.
        /// </summary>
        public VeinList(string loginCompanyCode, string preSharedKey)
        {
            mAad = Encoding.UTF8.GetBytes(loginCompanyCode);

            if (mAad == null || mAad.Length == 0)
            {
                return;
            }

            var preSharedKeyAsByte = Encoding.UTF8.GetBytes(preSharedKey);
            var hashedKeyGenAsByte = BCrypt.Generate(preSharedKeyAsByte, mKeyGenSalt, 4);
            mKey = hashedKeyGenAsByte.Take(16).ToArray();
            
            var hashedFileBaseAsByte = BCrypt.Generate(preSharedKeyAsByte, mFileBaseSalt, 4);
            mFileBase = hashedFileBaseAsByte.Take(16).ToArray();

            // If no key was derived, mLoginCompanyCode stays null and SerializeVeinData rejects
            // every Save.
            if (mKey == null || mKey.Length == 0)
            {
                return;
            }
            
            mLoginCompanyCode = loginCompanyCode;
        }

        public void SetSaveDirectory(string saveDirectory)
        {
            mSaveDirectory = saveDirectory;
        }

        /// <summary>
        /// The file delete runs first and any exception is held, so the in-memory entry is removed
        /// even when the file could not be deleted; the held exception is rethrown afterwards.
        /// </summary>
        public void Delete(int staffId)
        {
            var path = createFilePath(staffId);

            // 見つからない場合などはここでスローされる
            Exception ex = null;
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                ex = e;
            }

            // 削除は何かあっても止まらず実行する
            var removeCount = mVeinDataList.RemoveAll(v => v.StaffId == staffId);
            if (removeCount > 0)
            {
                RefreshBIRList();
            }

            if (ex != null)
            {
                throw ex;
            }

        }

        
        /// <summary>
        /// Rejects a record that lacks a company code or a template, or has staff ID 0, before
        /// anything is written.
        /// </summary>
        private byte[] SerializeVeinData(VeinData veinData)
        {
            if (string.IsNullOrEmpty(veinData.LoginCompanyCode) ||
                veinData.VeinRaw == null || veinData.VeinRaw.Length == 0 ||
                veinData.StaffId == 0)
            {
                throw new System.Exception("invalid");
            }
            var serializedData = MessagePackSerializer.Serialize(veinData);

            return serializedData;
        }

        /// <summary>
        /// The name is the first 16 bytes of SHA-256 over the company-code bytes, mFileBase and the
        /// staff ID's four BitConverter bytes (on little-endian machines 5 gives 05 00 00 00),
        /// formatted as a Guid plus .vei. The same inputs always give the same name, which
        /// LoadAllData relies on.
        /// </summary>
        private string createFileName(int staffId)
        {
            var id = BitConverter.GetBytes(staffId);
            var nameSource = mAad.Concat(mFileBase).Concat(id).ToArray();
            var hashedByteAsArray = mShaProvider.ComputeHash(nameSource);
            var groupId = new Guid(hashedByteAsArray.Take(16).ToArray());
            return groupId.ToString() + ".vei";
        }

        private string createFilePath(int staffId)
        {
            var fileName = createFileName(staffId);
            var path = Path.Combine(mSaveDirectory, fileName);
            return path;
        }

        /// <summary>
        /// Each call draws a fresh 12-byte IV and stores it beside the ciphertext in an EncData
        /// record. GCM appends a 16-byte tag, so 100 input bytes give 116 bytes of Data.
        /// </summary>
        private byte[] EncryptData(byte[] data, byte[] key, byte[] aad)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            var iv = new byte[12];
            mRng.GetBytes(iv);
            var typedKey = new KeyParameter(key);
            var parameters = new AeadParameters(typedKey, 128, iv, aad);

            cipher.Init(true, parameters);

            var encrypted = new byte[cipher.GetOutputSize(data.Length)];
            var len = cipher.ProcessBytes(data, 0, data.Length, encrypted, 0);
            cipher.DoFinal(encrypted, len);
            var encData = new EncData()
            {
                Data = encrypted,
                Iv = iv
            };
            var result = MessagePackSerializer.Serialize(encData);
            return result;
        }

        /// <summary>
        /// DoFinal checks the GCM tag against the key, IV and aad, and throws on a different
        /// company code, a different pre-shared key or an altered file.
        /// </summary>
        private VeinData DecryptVeinData(byte[] data, byte[] key, byte[] aad)
        {

            var encData = MessagePackSerializer.Deserialize<EncData>(data);


            var iv = encData.Iv;

            var cipher = new GcmBlockCipher(new AesEngine());
            var typedKey = new KeyParameter(key);
            var parameters = new AeadParameters(typedKey, 128, iv, aad);

            cipher.Init(false, parameters);

            var dataRestored = new byte[cipher.GetOutputSize(encData.Data.Length)];
            var len = cipher.ProcessBytes(encData.Data, 0, encData.Data.Length, dataRestored, 0);
            cipher.DoFinal(dataRestored, len);
           
            return MessagePackSerializer.Deserialize<VeinData>(dataRestored);
        }

        /// <summary>
        /// Replaces the in-memory list with the files that decrypt and pass the name check, and
        /// returns their count. Errors from listing the directory are not caught; a failure on one
        /// file only skips that file. Each staff ID has one valid name, so it appears at most once.
        /// </summary>
        public int LoadAllData()
        {
            var paths = Directory.EnumerateFiles(mSaveDirectory, "*.vei", SearchOption.TopDirectoryOnly);

            var loadedVeinList = new List<VeinData>();
            foreach (var path in paths)
            {
                try
                {
                    var vein = LoadFile(path);

                    if (IsValidPath(path, vein.StaffId))
                    {
                        loadedVeinList.Add(vein);
                    }
                    else
                    {
                        Console.WriteLine("invalid path");
                    }
                }
                // 一つのデータで失敗しても続ける
                catch (Exception)
                {
                }
            }

            mVeinDataList = loadedVeinList;

            RefreshBIRList();

            return loadedVeinList.Count;
        }

        /// <summary>
        /// Writes the file first, overwriting any earlier file for that staff ID, then replaces the
        /// in-memory entry. It returns true or throws.
        /// </summary>
        public bool Save(int staffId, byte[] veinRaw)
        {
            var path = createFilePath(staffId);
            var veinData = new VeinData(mLoginCompanyCode, staffId, veinRaw);
            var serializedData = SerializeVeinData(veinData);
            var encData = EncryptData(serializedData, mKey, mAad);
            File.WriteAllBytes(path, encData);

            mVeinDataList.RemoveAll(vein => vein.StaffId == staffId);
            mVeinDataList.Add(veinData);

            RefreshBIRList();

            return true;
        }

        /// <summary>
        /// Builds a new array each time instead of changing the old one, so an array already
        /// returned by GetBIRList keeps its contents.
        /// </summary>
        private void RefreshBIRList()
        {
            mBIRList = mVeinDataList.Select(p => p.BIRRaw).ToArray();
        }

        private VeinData LoadFile(string path)
        {
            var loaded = File.ReadAllBytes(path);
            var data = DecryptVeinData(loaded, mKey, mAad);

            return data;
        }

        private bool IsValidPath(string path, int staffId)
        {
            var filename = Path.GetFileName(path);
            var expected = createFileName(staffId);

            return filename == expected;
        }

        public global::PalmSecure.DNET_BioAPI_BIR[] GetBIRList()
        {
            return mBIRList;
        }

        public bool IsEmpty()
        {
            return mVeinDataList.Count == 0;
        }

        /// <summary>
        /// index is a position in the GetBIRList array, as returned by matching; an index out of
        /// range throws.
        /// </summary>
        public int GetStaffId(int index)
        {
            return mVeinDataList[index].StaffId;
        }

        public int[] GetStaffIdList()
        {
            return mVeinDataList.Select(v => v.StaffId).ToArray();
        }
    }
}
