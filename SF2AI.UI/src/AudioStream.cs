/*
 * Stores stereo samples from the emulator core in a fixed ring and plays them through a looping
 * AudioSource at the output rate. Init must run first: it works out the core-to-output rate ratio
 * and starts the clip. Push converts interleaved 16-bit samples to floats under a lock.
 * OnAudioFilterRead takes the same lock and resamples by linear interpolation, writing silence
 * while fewer than two frames are buffered.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SF2AI.UI
{
    /// <summary>코어 소리를 출력 레이트로 바꿔 흘려보내는 링버퍼.
    /// 코어는 1프레임 분을 가변 개수로 내므로 링으로 받아 OnAudioFilterRead에서 뽑는다.</summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class AudioStream : MonoBehaviour
    {
        /// <summary>
        /// Capacity counts stereo frames, so the ring holds two floats per frame.
        /// </summary>
        const int Capacity = 32768;
        readonly float[] _ring = new float[Capacity * 2];
        readonly object _lock = new object();
        int _write, _count;
        double _readPos;
        /// <summary>
        /// Core frames consumed per output frame, for example 32000 / 48000 ≈ 0.667.
        /// </summary>
        double _ratio = 1;
        int _outRate;
        short[] _tmp = new short[4096];

        public float Volume { get; set; } = 0.8f;

        /// <summary>버퍼에 있는 프레임 수.</summary>
        public int Buffered { get { lock (_lock) return _count; } }

        public void Init(double coreRate)
        {
            _outRate = AudioSettings.outputSampleRate;
            // Stays at 1 when either rate is zero or negative.
            _ratio = coreRate > 0 && _outRate > 0 ? coreRate / _outRate : 1;
            var src = GetComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = true;
            src.spatialBlend = 0;
            // 클립은 출력 레이트로 만든다 — 리샘플은 여기서 직접 한다.
            src.clip = AudioClip.Create("core", _outRate, 2, _outRate, false);
            src.Play();
        }

        /// <summary>코어 프레임 frames개(stereo, 코어 레이트)를 받는다.</summary>
        public void Push(IntPtr data, int frames)
        {
            int n = frames * 2;
            // The scratch buffer only grows, once per larger batch.
            if (_tmp.Length < n) _tmp = new short[n];
            Marshal.Copy(data, _tmp, 0, n);
            lock (_lock)
            {
                for (int i = 0; i < frames; i++)
                {
                    int k = _write * 2;
                    // Dividing by 32768 maps -32768..32767 into [-1, 1).
                    _ring[k] = _tmp[2 * i] / 32768f;
                    _ring[k + 1] = _tmp[2 * i + 1] / 32768f;
                    _write = (_write + 1) % Capacity;
                    if (_count < Capacity) _count++;
                    else _readPos = (_readPos + 1) % Capacity;   // 오래되면 가장 오래된 것부터 버림
                }
            }
        }

        // 선형보간으로 코어 레이트를 출력 레이트로 바꾼다.
        void OnAudioFilterRead(float[] data, int channels)
        {
            int frames = data.Length / channels;
            lock (_lock)
            {
                for (int i = 0; i < frames; i++)
                {
                    float l = 0, r = 0;
                    if (_count > 1)
                    {
                        // i1 wraps to 0 after the last slot, so interpolation runs across the
                        // ring's seam.
                        int i0 = (int)_readPos, i1 = (i0 + 1) % Capacity;
                        float f = (float)(_readPos - i0);
                        l = Mathf.Lerp(_ring[2 * i0], _ring[2 * i1], f);
                        r = Mathf.Lerp(_ring[2 * i0 + 1], _ring[2 * i1 + 1], f);
                        double np = _readPos + _ratio;
                        // adv is the number of whole frames crossed: _readPos 10.8 plus 0.667
                        // gives 11.467, so adv is 1.
                        int adv = (int)np - i0;
                        _readPos = np % Capacity;
                        _count = Math.Max(0, _count - adv);
                    }
                    data[i * channels] = l * Volume;
                    if (channels > 1) data[i * channels + 1] = r * Volume;
                    // Channels beyond the first two are silenced.
                    for (int c = 2; c < channels; c++) data[i * channels + c] = 0;
                }
            }
        }
    }
}
