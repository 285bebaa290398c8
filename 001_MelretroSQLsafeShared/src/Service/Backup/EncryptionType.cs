using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    // NOTE: EncryptionType is duplicated in the SQLsafe native engine.  If you change this enumeration,
    //       you must also add the additional fields to the native enum.

    /// <summary>
    /// An enumeration of types of encryption.
    /// 
    /// Encryption options are limited by the installed SQLsafe license.
    /// </summary>
    [Serializable]
    public enum EncryptionType
    {
        //
        // Summary:
        //     None. No encryption specified. This is the backwards compatible value used by the service
        //     for previous releases of SQLsafe that did not support advanced encryption options.
        None,
        //
        // Summary:
        //     AES 128 using Microsoft CAPI (capicom.dll), XP+.
        AES_128_CAPI,
        //
        // Summary:
        //     RC2 40 using Microsoft CAPI (capicom.dll), XP+.
        RC2_40_CAPI,
        //
        // Summary:
        //     DES 56 using Microsoft CAPI (capicom.dll), XP+.
        DES_56_CAPI,
        //
        // Summary:
        //     Triple DES using Microsoft CAPI (capicom.dll), XP+.
        TripleDES_CAPI,
        //
        // Summary:
        //     AES 128 using Microsoft ATLAS encryption, XP2+ Only. Deprecated option. Use AES_128_SAFE
        //     instead.
        AES_128_CAPI_ATLAS,
        //
        // Summary:
        //     AES 128 using LibGCrypt, XP2+ Only. Not compatible with AES_128_CAPI encryption.
        //     Microsoft Windows is not required to use this encryption type.
        AES_128_SAFE,
        //
        // Summary:
        //     AES 256 using LibGCrypt, XP2+ Only. Not compatible with AES_256_CAPI encryption.
        AES_256_SAFE,
        //
        // Summary:
        //     AES 256 using Microsoft CAPI (capicom.dll), XP+.
        AES_256_CAPI,
    }
}
