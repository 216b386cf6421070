using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace ZooCommon
{
  /// <summary>
  /// The licence and cluster file format: the object as JSON, AES-encrypted with this project's
  /// key; each file starts with its own initialization vector. There is one format: every caller
  /// passes false for legacy.
  /// </summary>
  public static class ZooLicenseHelper
  {
    private static readonly byte[] m_key =
    {
      0xEB, 0xED, 0xB1, 0xE5, 0x61, 0x9D, 0x2A, 0x97, 0xEE, 0x40, 0x51, 0x8E, 0x3B, 0xF3, 0x49, 0x9B,
      0x7E, 0x1A, 0x99, 0x53, 0x33, 0x24, 0x53, 0xD8, 0xDB, 0x28, 0x4F, 0x95, 0xEA, 0x28, 0x60, 0x9D
    };

    /// <summary>
    /// Text of the last failure.
    /// </summary>
    public static string LastError { get; private set; }

    public static SymmetricAlgorithm GetAlgorithm(bool legacy)
    {
      var aes = Aes.Create();
      aes.Key = m_key;
      return aes;
    }

    public static bool WriteEncryptedFile(ZooLicense license, string path, bool legacy)
    {
      return WriteObjectToEncryptedFile(license, path, legacy);
    }

    public static ZooLicense ReadEncryptedFile(string path, bool legacy)
    {
      return ReadObjectFromEncryptedFile(typeof(ZooLicense), path, GetAlgorithm(legacy)) as ZooLicense;
    }

    public static bool WriteObjectToEncryptedFile(object obj, string path, bool legacy)
    {
      LastError = null;
      try
      {
        using (var algorithm = GetAlgorithm(legacy))
        using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
          algorithm.GenerateIV();
          file.Write(algorithm.IV, 0, algorithm.IV.Length);
          using (var crypto = new CryptoStream(file, algorithm.CreateEncryptor(), CryptoStreamMode.Write))
          {
            new DataContractJsonSerializer(obj.GetType()).WriteObject(crypto, obj);
          }
        }
        return true;
      }
      catch (Exception ex)
      {
        LastError = string.Format("Error writing {0}: {1}", path, ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Returns null when the file is missing, damaged or of another type.
    /// </summary>
    public static object ReadObjectFromEncryptedFile(Type type, string path, SymmetricAlgorithm algorithm)
    {
      LastError = null;
      try
      {
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
          var iv = new byte[algorithm.BlockSize / 8];
          if (file.Read(iv, 0, iv.Length) != iv.Length)
            throw new InvalidDataException("The file is too short.");
          algorithm.IV = iv;
          using (var crypto = new CryptoStream(file, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
          {
            return new DataContractJsonSerializer(type).ReadObject(crypto);
          }
        }
      }
      catch (Exception ex)
      {
        LastError = string.Format("Error reading {0}: {1}", path, ex.Message);
        return null;
      }
    }
  }
}
