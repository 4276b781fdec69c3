"""Lorbeza speech worker: offline recognition with sherpa-onnx over JSON lines.

Started by Transcriber as
    python stt_worker.py --model-dir D --model-type nemo|whisper --language ru|en [--hotwords F]
It prints {"type": "ready"} once the recogniser is built, or {"type": "fatal", "message": ...}.
Then each stdin line {"id", "wav", "decode_mode"} gets {"type": "result", "id", "text"} or
{"type": "error", "id", "message"}.
"""
import argparse
import array
import glob
import json
import os
import sys
import threading
import wave

import sherpa_onnx


def emit(message):
    sys.stdout.write(json.dumps(message, ensure_ascii=False) + "\n")
    sys.stdout.flush()


def find(model_dir, part):
    found = sorted(glob.glob(os.path.join(model_dir, "*%s*.onnx" % part)))
    if not found:
        raise FileNotFoundError("no %s*.onnx in %s" % (part, model_dir))
    return found[0]


def find_tokens(model_dir):
    found = sorted(glob.glob(os.path.join(model_dir, "*tokens.txt")))
    if not found:
        raise FileNotFoundError("no tokens.txt in %s" % model_dir)
    return found[0]


def build(args, decoding_method):
    if args.model_type == "whisper":
        # sherpa-onnx decodes whisper greedily only.
        return sherpa_onnx.OfflineRecognizer.from_whisper(
            encoder=find(args.model_dir, "encoder"),
            decoder=find(args.model_dir, "decoder"),
            tokens=find_tokens(args.model_dir),
            language=args.language,
            task="transcribe",
            num_threads=2,
        )
    options = {}
    # Hotwords work with beam search only.
    if decoding_method == "modified_beam_search" and args.hotwords:
        options = {"hotwords_file": args.hotwords, "hotwords_score": 1.5}
    return sherpa_onnx.OfflineRecognizer.from_transducer(
        encoder=find(args.model_dir, "encoder"),
        decoder=find(args.model_dir, "decoder"),
        joiner=find(args.model_dir, "joiner"),
        tokens=find_tokens(args.model_dir),
        num_threads=2,
        sample_rate=16000,
        feature_dim=80,
        decoding_method=decoding_method,
        model_type="nemo_transducer",
        **options
    )


def read_wav(path):
    with wave.open(path, "rb") as source:
        if source.getsampwidth() != 2:
            raise ValueError("only PCM16 WAV is supported")
        channels = source.getnchannels()
        rate = source.getframerate()
        pcm = array.array("h", source.readframes(source.getnframes()))
    if sys.byteorder == "big":
        pcm.byteswap()
    samples = [value / 32768.0 for value in pcm[::channels]]
    return rate, samples


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--model-dir", required=True)
    parser.add_argument("--model-type", choices=["nemo", "whisper"], required=True)
    parser.add_argument("--language", default="ru")
    parser.add_argument("--hotwords")
    args = parser.parse_args()

    recognizers = {}
    try:
        recognizers["greedy_search"] = build(args, "greedy_search")
    except Exception as error:
        emit({"type": "fatal", "message": "Model load failed: %s" % error})
        # Waits a few seconds for stdin to close, so the fatal line is read before the exit is seen.
        waiter = threading.Thread(target=sys.stdin.read, daemon=True)
        waiter.start()
        waiter.join(5)
        # A reader still blocked on stdin can break a normal interpreter shutdown.
        os._exit(1)
    emit({"type": "ready"})

    for line in sys.stdin:
        line = line.strip()
        if not line:
            continue
        request_id = None
        try:
            request = json.loads(line)
            request_id = request["id"]
            method = "greedy_search"
            if request.get("decode_mode") == "accuracy" and args.model_type == "nemo":
                method = "modified_beam_search"
            if method not in recognizers:
                recognizers[method] = build(args, method)
            recognizer = recognizers[method]
            rate, samples = read_wav(request["wav"])
            pieces = [samples]
            if args.model_type == "whisper":
                # Whisper decodes at most 30 seconds of a stream, so longer input goes in pieces.
                step = 30 * rate
                pieces = [samples[start:start + step] for start in range(0, len(samples), step)] or pieces
            texts = []
            for piece in pieces:
                stream = recognizer.create_stream()
                stream.accept_waveform(rate, piece)
                recognizer.decode_stream(stream)
                texts.append(stream.result.text.strip())
            emit({"type": "result", "id": request_id, "text": " ".join(text for text in texts if text)})
        except Exception as error:
            if request_id is not None:
                emit({"type": "error", "id": request_id, "message": str(error)})
    return 0


if __name__ == "__main__":
    sys.exit(main())
