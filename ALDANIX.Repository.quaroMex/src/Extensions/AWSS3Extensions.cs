/*
 * Makes a string usable as an S3 object key by replacing every character of a fixed set, including
 * space, with an underscore, so "a b&c" becomes "a_b_c".
 */
using System;

namespace ALDANIX.Repository.quaroMex.Extensions {
    public static class AWSS3Extensions {

        public static char[] GetInvalidS3KeyChars() {
            return "&@:,$=+?; ^`<>{}[]#%~|\"'".ToCharArray();
        }

        public static string MakeKeyFriendly(string key) {
            string s3FriendlyKey = key;
            char[] invalidChars = GetInvalidS3KeyChars();
            for (int i = 0; i < invalidChars.Length; i++) {
                s3FriendlyKey = s3FriendlyKey.Replace(invalidChars[i], '_');
            }
            return s3FriendlyKey;
        }

    }
}
