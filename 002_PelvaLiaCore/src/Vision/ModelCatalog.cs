/*
 * Five pinned model records, each pairing a download address with the SHA-256 and byte size of the
 * file expected there, plus license and purpose text. All collects them for code that walks every
 * model.
 */
namespace PelvaLia.Core.Vision;

// Pinned model downloads.  Every file the vision stack needs, with the exact
// revision, expected size and SHA-256, so a build can never pull a different
// (compromised or merely changed) artefact.
public static class ModelCatalog
{
    /// <summary>
    /// Sha256 and SizeBytes describe the file at this Url, so change all three together.
    /// </summary>
    public static readonly ModelInfo YoloxS = new(
        Id: "yolox-s",
        FileName: "yolox_s.onnx",
        Url: "https://github.com/Megvii-BaseDetection/YOLOX/releases/download/0.1.1rc0/yolox_s.onnx",
        Sha256: "c5c2d13e59ae883e6af3b45daea64af4833a4951c92d116ec270d9ddbe998063",
        SizeBytes: 35_858_002,
        License: "Apache-2.0",
        UsedFor: "People, animals, court tracking"
    );

    /// <summary>
    /// The two Url literals join at compile time into one address string.
    /// </summary>
    public static readonly ModelInfo YuNet = new(
        Id: "yunet-2023mar",
        FileName: "face_detection_yunet_2023mar.onnx",
        Url:
            "https://github.com/opencv/opencv_zoo/raw/main/models/face_detection_yunet/" +
            "face_detection_yunet_2023mar.onnx",
        Sha256: "8f2383e4dd3cfbb4553ea8718107fc0423210dc964f9f4280604804ed2552fa4",
        SizeBytes: 232_589,
        License: "MIT",
        UsedFor: "Faces with 5 landmarks (yaw and roll)"
    );

    /// <summary>
    /// FileName differs from the name at the end of Url, so the two fields are not interchangeable.
    /// </summary>
    public static readonly ModelInfo Modnet = new(
        Id: "modnet",
        FileName: "modnet.onnx",
        Url: "https://huggingface.co/Xenova/modnet/resolve/main/onnx/model.onnx",
        Sha256: "07c308cf0fc7e6e8b2065a12ed7fc07e1de8febb7dc7839d7b7f15dd66584df9",
        SizeBytes: 25_888_640,
        License: "Apache-2.0",
        UsedFor: "Portrait matte"
    );

    public static readonly ModelInfo WhisperTinyEn = new(
        Id: "whisper-tiny.en",
        FileName: "ggml-tiny.en.bin",
        Url: "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.en.bin",
        Sha256: "921e4cf8686fdd993dcd081a5da5b6c365bfde1162e72b08d75ac75289920b1f",
        SizeBytes: 77_704_715,
        License: "MIT",
        UsedFor: "Live captions and scripture (fast)"
    );

    /// <summary>
    /// About 1.9 times the size of the tiny model (147,964,211 vs 77,704,715 bytes).
    /// </summary>
    public static readonly ModelInfo WhisperBaseEn = new(
        Id: "whisper-base.en",
        FileName: "ggml-base.en.bin",
        Url: "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.en.bin",
        Sha256: "a03779c86df3323075f5e796cb2ce5029f00ec8869eee3fdfb897afe36c6d002",
        SizeBytes: 147_964_211,
        License: "MIT",
        UsedFor: "Live captions and scripture (accurate)"
    );

    /// <summary>
    /// Static initializers run in textual order. All must stay below the five fields, or it would
    /// capture nulls.
    /// </summary>
    public static IReadOnlyList<ModelInfo> All { get; } =
        [YoloxS, YuNet, Modnet, WhisperTinyEn, WhisperBaseEn];
}
