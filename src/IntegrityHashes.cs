/*
 * Holds the manifest that VerifyFiles reads, as two parallel arrays that must stay the same length
 * and in the same order. Paths gives each file relative to the program folder with forward
 * slashes. Sha256 gives the hex SHA-256 of that file's bytes. Entries under assets/ also act as
 * the allow-list for that folder, while the root scripts and support/support.txt are only
 * hash-checked. The values are compiled in, so changing any listed file means recomputing its
 * digest here and rebuilding.
 */
namespace ALNOTIX
{
    // 完整性校验清单：相对路径与对应的 SHA256，编译进 EXE。
    // 只要有一个文件被改，清单对不上 → 验证失败 → 拒绝启动。
    internal static class IntegrityHashes
    {
        /// <summary>
        /// Adding a file under assets on disk without listing it here makes VerifyFiles fail;
        /// matching against disk ignores case.
        /// </summary>
        internal static readonly string[] Paths = new string[] {
            "assets/logos/chatglm.png",
            "assets/logos/chatgpt.png",
            "assets/logos/claude.png",
            "assets/logos/copilot.png",
            "assets/logos/deepseek.png",
            "assets/logos/doubao.png",
            "assets/logos/gemini.png",
            "assets/logos/grok.svg",
            "assets/logos/huggingchat.svg",
            "assets/logos/kimi.png",
            "assets/logos/metaai.png",
            "assets/logos/metaso.png",
            "assets/logos/minimax.png",
            "assets/logos/mistral.svg",
            "assets/logos/perplexity.svg",
            "assets/logos/poe.png",
            "assets/logos/qwen.png",
            "assets/logos/bellevio.png",
            "assets/logos/bellevio.svg",
            "assets/logos/xinghuo.png",
            "assets/logos/yiyan.png",
            "assets/logos/you.png",
            "assets/logos/yuanbao.png",
            "assets/bellevio-allstar-embed.html",
            "inject-chatgpt.js",
            "inject-switcher.js",
            "support/support.txt",
            "bellevio-drawer-ui.js",
        };

        /// <summary>
        /// Entry i is the digest for Paths[i]; both arrays hold 28 entries, and a shorter array
        /// makes VerifyFiles fail. Entries that repeat the same digest pass only when those files
        /// have identical bytes.
        /// </summary>
        internal static readonly string[] Sha256 = new string[] {
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "59ecc947d77c668649d628325e6415798469efe27daa1a9b8f52ba95264d265a",
            "59ecc947d77c668649d628325e6415798469efe27daa1a9b8f52ba95264d265a",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "59ecc947d77c668649d628325e6415798469efe27daa1a9b8f52ba95264d265a",
            "59ecc947d77c668649d628325e6415798469efe27daa1a9b8f52ba95264d265a",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "59ecc947d77c668649d628325e6415798469efe27daa1a9b8f52ba95264d265a",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "ee5f4ae0aae66a3d9ad8166933132bf2fad25da6220d8f02127f69546b5a4795",
            "58765af6aa96332134e4688a29a64a3cf578fc066454d59a5a66c03c5016885e",
            "3c54a40809b44677b77d85bf845fbcf187d355eefa74355b1385c9235aa670cb",
            "60b17853d1f9454edc42ab388bd26f33a3c78b93c4d0ded3a1519ab856b2dbe6",
            "fdc3e4832959f59c9622ac63516812859d12e0f60086ec99f5c419d52244c4ce",
            "35be8235236c3e97de0446a819096ec9e75c4bcf2352ec5d79a3da57bff7b3f9",
        };
    }
}
