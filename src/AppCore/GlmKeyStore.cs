/*
 * Rebuilds a key string in memory: each entry of Segs is Base64-decoded, and each byte is XORed
 * with the byte at the same index of the mask in the same position of Masks.
 */
using System;
using System.Text;

namespace TelsaTro.AppCore {
    /// <summary>GLM API Key 的混淆存储。
    /// 方案：密钥内容经 XOR 异或后分成几段，分别用 Base64 存成"片段数组"，运行时逐段异或还原拼接。
    /// 不是军用级加密：持有程序的人能反编译出运行时拼好的明文。对付的是"源码/二进制里肉眼可读的明文字符串"。</summary>
    public static class GlmKeyStore {
        static readonly string[] Segs = new string[]{"GLM_KEY_SEGMENT_PLACEHOLDER"};
        static readonly byte[][] Masks = new byte[][]{new byte[0]};

        /// <summary>运行时解密出真实 key 字符串（不写盘、仅在内存）。任何异常 → 空串。</summary>
        public static string Get() {
            try {
                var sb = new StringBuilder();
                for (int s = 0; s < Segs.Length; s++) {
                    byte[] b64 = Convert.FromBase64String(Segs[s]);
                    byte[] m = Masks[s];
                    // Each byte becomes one char, so only code points 0–255 come out. A mask
                    // shorter than its segment, or fewer masks than segments, throws, and Get then
                    // returns an empty string.
                    for (int i = 0; i < b64.Length; i++) sb.Append((char)(b64[i] ^ m[i]));
                }
                return sb.ToString();
            } catch { return ""; }
        }
    }
}
