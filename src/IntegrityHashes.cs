namespace ALNOTIX
{
    // 完整性校验清单：相对路径与对应的 SHA256，编译进 EXE。
    // 只要有一个文件被改，清单对不上 → 验证失败 → 拒绝启动。
    internal static class IntegrityHashes
    {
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

        internal static readonly string[] Sha256 = new string[] {
            "6b011cd6471401c65ccc5af38c5a65ca52f9e1230f7e48d04309a6a188f66ce6",
            "1ac084a469ab08d348c70fce04bc496a5a3143671624857a75d6af5bcc8cc8a9",
            "cc1033f9cefd971d05a2b6c1505d83684099297ce670f125df7279d9cd28483d",
            "aacad2ab19e3f20d9bdca80e260f518dd4f9b5dca44e3269a497597fb4693b07",
            "4a17f2ab2c55b4eac1ea0e9e8e814fce705af174724e82b5883a56ce232dec19",
            "0507c90daf5f739fc6d244b35f202864d2a7bbc47165b7d183b546c44f48077c",
            "13ad8a29bbae6a284389406f8789f7c4bb8de988e61edbb55642fff76db26e0d",
            "c3db0dfaf760b702b8490c6cbefe07fd8bfe00db43cae6a0acccf768f44d6179",
            "a0f1eb12b013e4b186591951959843e14265902a17b1ccc93436288f6b2fd1e1",
            "610d65c0f97d9ef9b79a5d9cece0afd3d38767fc178983d73cf10e2ff16563f2",
            "9be85a37cd2f0ce85a2aff4bde0506d1168282e71ec7c9d4fc82d70c7a12ce49",
            "f71d5825117dc1c8ce4c3d26b60cbd5c9ddc08b6bd0b5a175d270880cd9d0507",
            "bbbdbcac9f3f660dbb1244510ff6cc598bb767c016af8db82ffb08567af59a2d",
            "66ceaf186f2075da38e5a3c2e46fc0015936e0cb57692d1f8ae0ba565354874d",
            "00180a688c194d684a69b247769cdf24a7720712256dbe0f334f97e8a15821e4",
            "4ef1fe40379fee9534dbce42706c1c349a53a8f97a8ed8cdfefb0ddada94c4ae",
            "7cd7e1f0df3a1bd6ccbd71fcc22deea0aac57c9959ac69efd499db32563deb73",
            "41c5c3abc5521a4bf6cd010e0a95eed4e8185fb3711c37606829fecf905340e4",
            "947e049841fb5907dc892d861cff4d4c2232ac28ae4de0f3dfeb78b1bd79000d",
            "0522d3ab6c249367d139834992f6237b5092e7a8adf51d86a0fae2f413e4fa33",
            "e1b7ded380959651ab9d68c879ac6c2319ec8dd6413703b79a6fa43ed9df8672",
            "e86592d0e64665b812ac44899e92fa3d56a8aabc7ce6abe4a8dbd342439028da",
            "8ba76d6f09519f8322c1f5dcc65e819da95a62a75462665a5758ba15859b4f1a",
            "3faeef66db62f3da91e78e3b3dae6c51fb9c3c48284e0a84b835aec61659776b",
            "35d02f44f86a14e3ed6755c581db4e91d1b409ba456171dee15ec607a35b2542",
            "ce43db33198b108799de78655c68af2defde9928b3149d223d7b0d21643019ab",
            "244195f7bb349240bcea1bfc5e765e291658b245557d929fe99b9a998adb3aa6",
            "e4d8142780ce5d14fd7ac97c67d0d1a4f1c239f2a9ffa6e111d891e9ea1e484b",
        };
    }
}
