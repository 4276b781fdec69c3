"""Stand-in for the sherpa-onnx recognition engine, which cannot be installed here.

It offers only the members stt_worker.py calls. The model files are checked as the engine would,
but recognition is handed on to Debian's pocketsphinx (python3-pocketsphinx, pocketsphinx-en-us):
the text returned is what pocketsphinx hears in the samples (English only).
"""
import array
import os

from pocketsphinx import Decoder, get_model_path


class _Result:
    def __init__(self):
        self.text = ""


class OfflineStream:
    def __init__(self):
        self.sample_rate = 16000
        self.samples = []
        self.result = _Result()

    def accept_waveform(self, sample_rate, samples):
        self.sample_rate = sample_rate
        self.samples.extend(samples)


class OfflineRecognizer:
    def __init__(self, files, decoding_method):
        for path in files:
            if not os.path.isfile(path):
                raise ValueError("%s does not exist" % path)
        model = get_model_path()
        config = Decoder.default_config()
        config.set_string("-hmm", os.path.join(model, "en-us"))
        config.set_string("-lm", os.path.join(model, "en-us.lm.bin"))
        config.set_string("-dict", os.path.join(model, "cmudict-en-us.dict"))
        config.set_string("-logfn", os.devnull)
        if decoding_method == "modified_beam_search":
            config.set_float("-beam", 1e-60)
        self._decoder = Decoder(config)

    @classmethod
    def from_transducer(cls, encoder, decoder, joiner, tokens, num_threads=1, sample_rate=16000,
                        feature_dim=80, decoding_method="greedy_search", model_type="",
                        hotwords_file="", hotwords_score=1.5):
        return cls([encoder, decoder, joiner, tokens], decoding_method)

    @classmethod
    def from_whisper(cls, encoder, decoder, tokens, language="", task="transcribe", num_threads=1):
        return cls([encoder, decoder, tokens], "greedy_search")

    def create_stream(self):
        return OfflineStream()

    def decode_stream(self, stream):
        samples = stream.samples
        if stream.sample_rate != 16000 and samples:
            count = int(len(samples) * 16000 / stream.sample_rate)
            step = stream.sample_rate / 16000.0
            samples = [samples[min(int(i * step), len(samples) - 1)] for i in range(count)]
        pcm = array.array("h", (int(max(-1.0, min(1.0, s)) * 32767) for s in samples))
        self._decoder.start_utt()
        self._decoder.process_raw(pcm.tobytes(), False, True)
        self._decoder.end_utt()
        hypothesis = self._decoder.hyp()
        stream.result.text = hypothesis.hypstr if hypothesis is not None else ""
