/*
 * Wraps System.Speech text-to-speech behind a lazily created shared instance and reports play,
 * pause, resume and stop back through the InvokeReaderMethodWithResponseData event. Each report
 * pairs a function name such as playSpeaker with a JSON body holding code 200 and Success, or 404
 * and Failure, plus the current Source. PlaySpeech and ReadText dispose the previous synthesizer
 * and build a new one per utterance. As a result _reader is null after a stop or an empty request,
 * and that is what turns later pause, resume or stop calls into 404 replies.
 */
using System;
using System.Speech.Synthesis;
using evranex.com.magic.events;
using Newtonsoft.Json;

namespace evranex.com.magic.vm
{
    public class TextToSpeech
    {
        /// <summary>
        /// Replaced on each new utterance; null means there is nothing to pause, resume or stop.
        /// </summary>
        private SpeechSynthesizer _reader;
        private static TextToSpeech _objTextToSpeech;
        /// <summary>
        /// Set by PlaySpeech and echoed in every later reply, including those from ReadText's
        /// completion, until the next PlaySpeech.
        /// </summary>
        public string Source;
        public event EventHandler<ReaderResponseEventArgs> InvokeReaderMethodWithResponseData;

        public static TextToSpeech Instance
        {
            get
            {
                if (_objTextToSpeech == null)
                {
                    _objTextToSpeech = new TextToSpeech();
                }
                return _objTextToSpeech;
            }
        }

        public TextToSpeech()
        {
            _reader = new SpeechSynthesizer();
        }

        /// <summary>
        /// Runs when an utterance finishes, so a natural end of speech is reported as stopSpeaker
        /// with code 200, the same reply an explicit stop sends.
        /// </summary>
        private void reader_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            string strFunction = "stopSpeaker";
            string strData = "{\"object\":{\"code\":200,\"diagMessage\":\"Success\", \"source\":\"" + Source + "\"}}";
            CallBackToSapphire(strFunction, strData);
        }

        /// <summary>
        /// Does nothing when no handler is attached, so replies are dropped rather than queued.
        /// </summary>
        private void CallBackToSapphire(string strFunction, string strData)
        {
            if (InvokeReaderMethodWithResponseData != null)
            {
                ReaderResponseEventArgs objArgs = new ReaderResponseEventArgs();
                objArgs.ResponseFunction = strFunction;
                objArgs.Data = strData;
                InvokeReaderMethodWithResponseData(this, objArgs);
            }
        }

        /// <summary>
        /// Expects JSON with text and source fields. For example, {"text":"Hi","source":"p1"}
        /// starts speaking Hi and raises playSpeaker with
        /// {"object":{"code":200,"diagMessage":"Success", "source":"p1"}}. An empty or missing text
        /// leaves _reader null and raises playSpeaker with code 404.
        /// </summary>
        public void PlaySpeech(string strText)
        {
            dynamic textObject = JsonConvert.DeserializeObject(strText);
            strText = textObject.text;
            Source = textObject.source;
            // The old synthesizer is disposed before a new one is made, so a call made while
            // speaking cuts off the earlier speech.
            _reader?.Dispose();
            _reader = null;
            if (!string.IsNullOrEmpty(strText))
            {
                _reader = new SpeechSynthesizer();
                _reader.SpeakAsync(strText);
                _reader.SpeakCompleted += new EventHandler<SpeakCompletedEventArgs>(reader_SpeakCompleted);
                string strFunction = "playSpeaker";
                string strData = "{\"object\":{\"code\":200,\"diagMessage\":\"Success\", \"source\":\"" + Source + "\"}}";
                CallBackToSapphire(strFunction, strData);
            }
            else
            {
                string strFunction = "playSpeaker";
                string strData = "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\", \"source\":\"" + Source + "\"}}";
                CallBackToSapphire(strFunction, strData);
            }
        }

        public void PauseSpeech()
        {
            if (_reader != null)
            {
                // A reader that exists but is not speaking still gets a 200 reply; only a null
                // reader gives 404.
                if (_reader.State == SynthesizerState.Speaking)
                {
                    _reader.Pause();
                }
                string strFunction = "pauseSpeaker";
                string strData = "{\"object\":{\"code\":200,\"diagMessage\":\"Success\", \"source\":\"" + Source + "\"}}";
                CallBackToSapphire(strFunction, strData);
            }
            else
            {
                string strFunction = "pauseSpeaker";
                string strData = "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\", \"source\":\"" + Source + "\"}}";
                CallBackToSapphire(strFunction, strData);
            }
        }

        public void ResumeSpeech()
        {
            if (_reader != null)
            {
                if (_reader.State == SynthesizerState.Paused)
                {
                    _reader.Resume();
                }
                string strFunction = "resumeSpeaker";
                string strData = "{\"object\":{\"code\":200,\"diagMessage\":\"Success\", \"source\":\"" + Source + "\"}}";
                CallBackToSapphire(strFunction, strData);
            }
            else
            {
                string strFunction = "resumeSpeaker";
                string strData = "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\", \"source\":\"" + Source + "\"}}";
                CallBackToSapphire(strFunction, strData);
            }
        }

        public void StopSpeech()
        {
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
                string strFunction = "stopSpeaker";
                string strData = "{\"object\":{\"code\":200,\"diagMessage\":\"Success\", \"source\":\"" + Source + "\"}}";
                CallBackToSapphire(strFunction, strData);
            }
            else
            {
                string strFunction = "stopSpeaker";
                string strData = "{\"object\":{\"code\":404,\"diagMessage\":\"Failure\", \"source\":\"" + Source + "\"}}";
                CallBackToSapphire(strFunction, strData);
            }
        }

        /// <summary>
        /// Like PlaySpeech but takes plain text, speaks at rate -3 (slower than the default 0) and
        /// sends no playSpeaker reply. Its completion still raises stopSpeaker.
        /// </summary>
        public void ReadText(string strText)
        {
            _reader?.Dispose();
            _reader = null;
            if (!string.IsNullOrEmpty(strText))
            {
                _reader = new SpeechSynthesizer();
                _reader.Rate = -3;
                _reader.SpeakAsync(strText);
                _reader.SpeakCompleted += new EventHandler<SpeakCompletedEventArgs>(reader_SpeakCompleted);
            }
        }

        /// <summary>
        /// Silent counterpart of StopSpeech: disposes the synthesizer without sending any reply.
        /// </summary>
        public void StopReading()
        {
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }
        }

    }
}
