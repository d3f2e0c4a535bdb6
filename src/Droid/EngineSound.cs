/*
 * Plays looping engine sounds through five static AudioTrack slots, one per AudioSelect value. The
 * caller registers sound files with SetAudioData and picks one with SelectEsByName. That loads the
 * file, checks its header and builds Main, a reversed Sub copy and Shift from the same bytes, plus
 * optional Turbo and Blowoff tracks, each starting silent. The caller then drives pitch and
 * loudness with SetPlaybackRate, SetVolume or SetFreqAndVolume. The track arrays and cached rate
 * and volume values are static, so they are shared by the single instance returned by GetInstance.
 * Errors are not thrown; they are reported as text through ServiceMessageReceived.
 */
using System;
using System.IO;
using System.Text;
using Android.Media;
using Android.OS;
using Stream = Android.Media.Stream;
using System.IO.Compression;
using System.Collections.Generic;

namespace ES4HV.Droid
{
	class EngineSound
	{
        /// <summary>
        /// Indexed by (int)AudioSelect. A null slot means that sound is not set up, which IsEnabled
        /// reports.
        /// </summary>
        static AudioTrack[] ATrack = new AudioTrack[5];
        /// <summary>
        /// Last playback rate and volume applied per slot. The setters use them to skip native
        /// calls that would change nothing.
        /// </summary>
        static int[] CurrentFreq = new int[5];
        static float[] CurrentVolume = new float[5];

        public bool ServiceStarted { get; set; }
        /// <summary>
        /// Upper bound for SetPlaybackRate, taken from the device's native output sample rate.
        /// </summary>
        static int FREQ_LIMIT = AudioTrack.GetNativeOutputSampleRate(Stream.Music);
        /// <summary>
        /// Parallel arrays: ES_Name[i] is the display name of the file at ES_Wave[i]. Both start
        /// with one empty entry.
        /// </summary>
        public static string[] ES_Name = new string[] { ""};
        public static string[] ES_Wave = new string[] { "" };
        public static int SelectedWaveIndex = 0;
        public static string TurboWave = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "EngineSounds", "Turbo.wav");
        public static string BlowoffWave = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "EngineSounds", "Blowoff.wav");

        /// <summary>
        /// Starts with an empty handler, so errors can be raised without a null check.
        /// </summary>
        public event EventHandler<EngineSoundMessageEventArgs> ServiceMessageReceived = (sender, e) => { };

        static EngineSound _singletonInstance = null;
        public bool MuteAllRequested = false;

        public enum AudioSelect
        {
            Main,
            Sub,
            Shift,
            Turbo,
            Blowoff
        }
        
        /// <summary>
        /// Creates the instance lazily on first access.
        /// </summary>
        public static EngineSound GetInstance                                           // この関数を利用してインスタンスを取得する。
        {
            get
            {                                                           // もしインスタンスが作成されていなかった場合に、
                if (_singletonInstance == null)                         // 新規にインスタンスを作成する。
                {
                    _singletonInstance = new EngineSound();
                }                                                       // すでにインスタンスがある場合は、作成しない。
                return _singletonInstance;
            }
        }

        public object LockObject = new object();

        private EngineSound() { }      // 外部からのインスタンス作成を禁止するため、privateにする。

        /// <summary>
        /// Reads the whole file into memory and rejects it when it is shorter than 45 bytes or when
        /// bytes 36 to 39 do not match the expected values. When notApply is true, it only
        /// validates and returns the bytes. It returns null for a rejected file. If reading throws,
        /// the message is raised and whatever was read is returned. Setup failures in the byte
        /// overload are only reported through the event, so a non-null return does not prove a
        /// track exists.
        /// </summary>
        public byte[] SetupAudioTrack(AudioSelect selector, string wavFile, bool notApply = false)
        {
            byte[] wav = null;
            try
            {
                using (var fileStream = System.IO.File.OpenRead(wavFile))
                {
                    using (var ms = new MemoryStream())
                    {
                        fileStream.CopyTo(ms);
                        wav = ms.ToArray();
                    }
                }

                if (wav.Length < 45 || (wav[36] != 100 || wav[37] != 97 || wav[38] != 116 || wav[39] != 97))
                {
                    ServiceMessageReceived(this, new EngineSoundMessageEventArgs { Message = "File is corrupted." });
                    return null;
                }
                if (!notApply)
                {
                    SetupAudioTrack(selector, wav, false);
                }
            }
            catch (Exception ex)
            {
                ServiceMessageReceived(this, new EngineSoundMessageEventArgs { Message = ex.Message });
            }
            return wav;
        }

        /// <summary>
        /// Tears down any existing track in the slot, then parses the header, copies the sample
        /// data and loads it into a new static-mode track that loops forever.
        /// </summary>
        public void SetupAudioTrack(AudioSelect selector, byte[] bytes, bool reverse)     // 楽音再生トラックをセットアップする。
        {
            try
            {
                if (ATrack[(int)selector] != null)
                {
                    ServiceStarted = false;
                    ATrack[(int)selector].SetStereoVolume(0f, 0f);
                    ATrack[(int)selector].SetPlaybackRate(1);
                    ATrack[(int)selector].Stop();
                    ATrack[(int)selector].Release();
                    ATrack[(int)selector].Dispose();
                    ATrack[(int)selector] = null;
                }
                // Any new setup cancels an earlier MuteAll request flag.
                MuteAllRequested = false;

                int dataSize;
                ChannelOut channel;
                Android.Media.Encoding encoding;
                // Samples start at byte 44, or at 46 when byte 16 equals 18.
                int dataStart = 44;
                if (bytes[16] == 18)
                    dataStart = 46; 
                // Little-endian length from the four bytes just before the data. For example, with
                // dataStart 44 and bytes 40 to 43 equal to 0x00, 0x10, 0x00, 0x00, dataSize is
                // 0x10 * 256 = 4096.
                dataSize = ((bytes[dataStart - 1] * 256 * 256 * 256) + (bytes[dataStart - 2] * 256 * 256) + (bytes[dataStart - 3] * 256) + bytes[dataStart - 4]);
                channel = bytes[22] == 1 ? ChannelOut.Mono : ChannelOut.Stereo;
                encoding = bytes[34] == 8 ? Android.Media.Encoding.Pcm8bit : Android.Media.Encoding.Pcm16bit;    // 8bit  16bit
                // The channel value only affects this minimum size; the track itself is always
                // created mono at SOUND_FREQ, whatever rate the file declares.
                int minBufferSize = AudioTrack.GetMinBufferSize(SOUND_FREQ, channel, encoding);

                int dataMul;
                byte[] data;
                // 内部2重化
                if (selector == AudioSelect.Main || selector == AudioSelect.Sub)
                    dataMul = 2;
                else
                    dataMul = 1;

                // Main and Sub get the sample block copied twice back to back. For example, 4096
                // data bytes become an 8192-byte buffer, and dataSize is doubled to match.
                data = new byte[dataSize * dataMul];
                int multiplier = 0;
                int current = 0;
                while (multiplier < dataMul)
                {
                    Array.Copy(bytes, dataStart, data, current, dataSize);
                    multiplier++;
                    current += dataSize;
                }
                dataSize *= dataMul;

                if (reverse)
                {
                    byte[] bytesReverse = new byte[data.Length];
                    // Walks the buffer in 2-byte steps from the end. For 16-bit data each sample
                    // keeps its byte order and only the sample order reverses. For 8-bit data the
                    // pair is also swapped, so every byte ends up reversed.
                    for (int i = 0; i < bytesReverse.Length; i += 2)
                    {
                        var x = data.Length - 2 - i;
                        if (encoding == Android.Media.Encoding.Pcm8bit)
                        {
                            bytesReverse[i] = data[x + 1];
                            bytesReverse[i + 1] = data[x];
                        }
                        else
                        {
                            bytesReverse[i] = data[x];
                            bytesReverse[i + 1] = data[x + 1];
                        }
                    }

                    data = bytesReverse;
                }

                // Checked after the doubling. A rejected file leaves the slot null, so IsEnabled
                // reports false.
                if (dataSize < minBufferSize)
                {
                    ServiceMessageReceived(this, new EngineSoundMessageEventArgs { Message = "File is corrupted. (data shortage)" });
                    return;
                }

                // Frames in the buffer of the mono track. For example, 8192 bytes of 16-bit give
                // 8192/2 = 4096.
                var samples = dataSize / (encoding == Android.Media.Encoding.Pcm8bit ? 1 : 2);

                // After the teardown above, the slot is always empty here.
                if (ATrack[(int)selector] == null)
                {
                    ATrack[(int)selector] = new AudioTrack(
                        Stream.Music,
                        SOUND_FREQ,
                        ChannelOut.Mono,
                        encoding,
                        dataSize,
                        AudioTrackMode.Static);
                }

                // The track starts silent at rate 1, and the cache is set to match, so the first
                // real SetPlaybackRate call is not skipped.
                ATrack[(int)selector].SetStereoVolume(0f, 0f);
                ATrack[(int)selector].SetPlaybackRate(1);
                CurrentFreq[(int)selector] = 1;
                // Static mode needs the whole buffer written before Play. A loop count of -1
                // repeats the range from frame 0 to samples endlessly.
                ATrack[(int)selector].Write(data, 0, dataSize);
                ATrack[(int)selector].SetLoopPoints(0, samples, -1);
                ATrack[(int)selector].Play();
                ServiceStarted = true;
            }
            catch (Exception e)
            {
                ServiceMessageReceived(this, new EngineSoundMessageEventArgs { Message = e.Message });
            }

            return;
        }

        public bool IsEnabled(AudioSelect selector)
        {
            return ATrack[(int)selector] != null;
        }

        /// <summary>
        /// The cache check comes before the track check, so a rate equal to the cached one reports
        /// Success even when no track exists. Other rates are clamped to the range from 1 to
        /// FREQ_LIMIT, so a request of 0 becomes 1. The clamped value is cached before the native
        /// call.
        /// </summary>
        public TrackStatus SetPlaybackRate(AudioSelect selector, int freq)
        {
            // Cached value avoids repeated native calls; a new track sets it to its rate 1.
            if (freq == CurrentFreq[(int)selector])
                return TrackStatus.Success;

            if (ATrack[(int)selector] != null && ATrack[(int)selector].State == AudioTrackState.Initialized)
            {
                if (freq > FREQ_LIMIT)
                {
                    freq = FREQ_LIMIT;
                }
                else if (freq < 1)
                {
                    freq = 1;
                }
                CurrentFreq[(int)selector] = freq;

                if (ATrack[(int)selector].SetPlaybackRate(freq) < 0)
                {
                    ServiceMessageReceived(this, new EngineSoundMessageEventArgs { Message = "PlaybackRateError" });
                    return TrackStatus.ErrorInvalidOperation;
                }
                return TrackStatus.Success;
            }

            return TrackStatus.ErrorInvalidOperation;
        }

        public TrackStatus SetVolume(AudioSelect selector, float volume)
        {
            // Values above 1 become 1; others are rounded to two decimals.
            volume = volume > 1f ? 1f : (float)Math.Round(volume, 2);

            if (selector != (AudioSelect)(-1) && volume == CurrentVolume[(int)selector])
                return TrackStatus.Success;

            if (ATrack[(int)selector] != null && ATrack[(int)selector].State == AudioTrackState.Initialized)
            {
                // Each call moves the applied volume only halfway toward the request. From 0 with
                // a request of 0.8, successive calls give 0.4, 0.6, 0.7 and so on, which smooths
                // sudden jumps.
                CurrentVolume[(int)selector] = (CurrentVolume[(int)selector] + volume) / 2;

                if (ATrack[(int)selector].SetStereoVolume(CurrentVolume[(int)selector], CurrentVolume[(int)selector]) != TrackStatus.Success)
                {
                    ServiceMessageReceived(this, new EngineSoundMessageEventArgs { Message = "VolumeError" });
                    return TrackStatus.ErrorInvalidOperation;
                }
                return TrackStatus.Success;
            }
            return TrackStatus.ErrorInvalidOperation;
        }

        /// <summary>
        /// 周波数とボリュームを一括セット 
        /// </summary>
        public TrackStatus SetFreqAndVolume(AudioSelect selector, int freq, float volume)
        {
            // ボリュームの設定は再生していない状態でも可能
            if (ATrack[(int)selector] != null
            && ATrack[(int)selector].State == AudioTrackState.Initialized
            && SetPlaybackRate(selector, freq) == TrackStatus.Success
            && SetVolume(selector, volume) == TrackStatus.Success)
            {
                // The && chain short-circuits, so the volume is only set when the rate change
                // succeeded.
                return TrackStatus.Success;
            }

            return TrackStatus.ErrorInvalidOperation;
        }

        /// <summary>
        /// Stops the track and clears the loop points, so the following Play runs the buffer once
        /// instead of looping.
        /// </summary>
        public TrackStatus PlayOneTime(AudioSelect selector, int freq, float volume)
        {
            if (ATrack[(int)selector] != null && ATrack[(int)selector].State == AudioTrackState.Initialized)
            {
                ATrack[(int)selector].Stop();
                ATrack[(int)selector].SetLoopPoints(0, 0, 0);
                if (SetPlaybackRate(selector, freq) == TrackStatus.Success
                    && SetVolume(selector, volume) == TrackStatus.Success)
                {
                    ATrack[(int)selector].Play();
                    return TrackStatus.Success;
                }
            }

            return TrackStatus.ErrorInvalidOperation;
        }

        public void MuteAll()
        {
            MuteAllRequested = true;
            // Because of the averaging in SetVolume, a single pass halves each track's volume
            // rather than zeroing it, and a rate of 0 is clamped to 1.
            for (int selector = ATrack.Length - 1; 0 <= selector; selector--)
            {
                SetFreqAndVolume((AudioSelect)selector, 0, 0);
            }
        }

        /// <summary>
        /// Stops every existing track and ignores errors. Tracks are not released and stay in their
        /// slots.
        /// </summary>
        public void Stop()
        {
            foreach (var aTrack in ATrack)
            {
                if (aTrack != null)
                {
                    try
                    {
                        aTrack.Stop();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the registered list. For example, a path ending in V8.wav is listed under the
        /// name V8.
        /// </summary>
        public void SetAudioData(string[] files)
        {
            Array.Resize(ref ES_Name, files.Length);
            Array.Resize(ref ES_Wave, files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                ES_Name[i] = Path.GetFileNameWithoutExtension(files[i]);
                ES_Wave[i] = files[i];
            }
        }

        /// <summary>
        /// With next set, it advances SelectedWaveIndex and wraps to 0 after the last entry;
        /// otherwise it selects the first exact name match. If nothing matches, the index is
        /// unchanged and false is returned. On a match, Main is loaded from the file and must reach
        /// rate BASE_FREQ at volume 0, or false is returned.
        /// </summary>
        public bool SelectEsByName(string name, string turboWave = null, string boffWave = null, bool next = false)
        {
            int findIndex = -1;

            if (next)
            {
                if (SelectedWaveIndex >= ES_Name.Length - 1)
                    SelectedWaveIndex = 0;
                else
                    SelectedWaveIndex++;

                findIndex = SelectedWaveIndex;
            }
            else
            {
                for (int i = 0; i < ES_Name.Length; i++)
                {
                    if (ES_Name[i].Equals(name))
                    {
                        SelectedWaveIndex = i;
                        findIndex = i;
                        break;
                    }
                }
            }

            if (findIndex != -1)
            {
                byte[] wav = SetupAudioTrack(AudioSelect.Main, ES_Wave[SelectedWaveIndex]);

                if (wav == null || SetFreqAndVolume(AudioSelect.Main, BASE_FREQ, 0) != TrackStatus.Success)
                {
                    return false;
                }

                // Only on versions newer than KitKat do Sub (a reversed copy of the same bytes),
                // Shift, Turbo and Blowoff get set up. Turbo and Blowoff are loaded once and kept
                // across later selections.
                if (Build.VERSION.SdkInt > BuildVersionCodes.Kitkat)
                {
                    SetupAudioTrack(AudioSelect.Sub, wav, true);
                    SetFreqAndVolume(AudioSelect.Sub, BASE_FREQ, 0);

                    SetupAudioTrack(AudioSelect.Shift, wav, false);
                    SetFreqAndVolume(AudioSelect.Shift, BASE_FREQ, 0);

                    if (!string.IsNullOrEmpty(turboWave) && !IsEnabled(AudioSelect.Turbo))
                    {
                        SetupAudioTrack(AudioSelect.Turbo, turboWave);    // トラック3：タービン音
                        SetFreqAndVolume(AudioSelect.Turbo, BASE_FREQ, 0);
                    }
                    if (!string.IsNullOrEmpty(boffWave) && !IsEnabled(AudioSelect.Blowoff))
                    {
                        SetupAudioTrack(AudioSelect.Blowoff, boffWave);    // トラック4：ブローオフ音
                        SetFreqAndVolume(AudioSelect.Blowoff, BASE_FREQ, 0);
                    }
                }
            }
            return findIndex != -1;
        }

        public string SelectedEsName()
        {
            // Returns an empty string when the index is past the end of the list.
            if (ES_Name == null || SelectedWaveIndex >= ES_Name.Length)
                return "";
            return ES_Name[SelectedWaveIndex];
        }
        public string SelectedEsWave()
        {
            if (ES_Wave == null || SelectedWaveIndex >= ES_Wave.Length)
                return "";
            return ES_Wave[SelectedWaveIndex];
        }

        /// <summary>
        /// Sample rate given to every new track. BASE_FREQ is the playback rate each track gets
        /// when selected.
        /// </summary>
        public const int SOUND_FREQ = 44100;		// 出力周波数
        public const int BASE_FREQ = 5512;			// エンジン音原音周波数

        /// <summary>
        /// Silences, stops, releases and clears each slot. An error in one slot is swallowed, so
        /// the remaining slots are still processed.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < ATrack.Length; i++)
            {
                if (ATrack[i] != null)
                {
                    try
                    {
                        ATrack[i].SetStereoVolume(0f, 0f);
                        ATrack[i].Stop();
                        ATrack[i].Release();
                        ATrack[i].Dispose();
                        ATrack[i] = null;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
	}

    public class EngineSoundMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Text of an error from file reading, header checks or a native track call.
        /// </summary>
        public string Message { get; set; }
    }
}
