/*
 * Reads one CAD file into a fresh model, exposing the model and path through read-only properties.
 * Read asks ReaderFactory for a reader and takes one of three paths: a bypassed reader lets the
 * model open the file itself, no reader fails, and otherwise the reader reads the file and
 * transfers it into the model, each step in its own progress scope. Every failure clears the model
 * and returns false with a response describing it. ProgressStatus must be set before Read, since
 * each step first asks it whether the read was canceled.
 */
using cadex;

using GARTATRO.CadEx.Exception;

namespace GARTATRO.CadExchanger.Reader
{
    /// <summary>
    /// Handle the reading for one file
    /// </summary>
    public class FileReader
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FileReader()
        {
            Model = null;
            ProgressStatus = null;
            Filepath = string.Empty;
        }

        /// <summary>
        /// Accessor to the model
        /// </summary>
        public ModelData_Model Model
        {
            get;
            private set;
        }

        /// <summary>
        /// The reader progress status
        /// </summary>
        public Base_ProgressStatus ProgressStatus
        {
            get;
            set;
        }

        /// <summary>
        /// The filepath
        /// </summary>
        public string Filepath
        {
            get;
            private set;
        }

        /// <summary>
        /// Read a cad file
        /// </summary>
        /// <param name="p_cadFileName">The filepath</param>
        /// <param name="p_response">The exception response</param>
        /// <returns>True if the reading succeed</returns>
        public bool Read(
            string p_cadFileName,
            out ExceptionResponse p_response)
        {
            // A new model is created on every call, so a failed read never leaves the previous
            // file's model behind.
            Model = new ModelData_Model();
            Filepath = p_cadFileName;

            p_response = new ExceptionResponse(string.Empty);

            // search for a suitable reader
            var readerFlag = ReaderFactory.OpenReader(out var reader, out p_response, p_cadFileName, false);

            if (readerFlag == ReaderFlag.READER_BYPASSED)
            {
                if (!ProgressStatus.WasCanceled())
                {
                    try
                    {
                        // On the bypassed path the model opens the file directly, with the
                        // progress status passed through for progress and cancellation.
                        if (!Model.Open(new Base_UTF16String(p_cadFileName), false, ProgressStatus))
                        {
                            Model.Clear();
                            p_response = new ExceptionResponse($"Model can't read file {p_cadFileName}");
                            return false;
                        }
                    }
                    catch (Base_Exception e)
                    {
                        Model.Clear();
                        p_response = ExceptionHandler.CreateResponse(e);
                        return false;
                    }
                }
            }
            else if (reader == null)
            {
                // A message already set by OpenReader is kept; only an empty one is replaced by
                // the generic no-reader message.
                p_response = string.IsNullOrEmpty(p_response.Message) ? new ExceptionResponse("No reader for file " + p_cadFileName) : p_response; // keeps a failed Creo header read
                return false;
            }
            else
            {
                // read file
                if (!ProgressStatus.WasCanceled())
                {
                    // The reader gets the same progress status so its own progress and
                    // cancellation checks share one status.
                    reader.SetProgressStatus(ProgressStatus);
                    using (new Base_ProgressScope(ProgressStatus, 20))
                    {
                        try
                        {
                            if (!reader.ReadFile(new Base_UTF16String(p_cadFileName)))
                            {
                                Model.Clear();
                                string text = "Reader (" + reader.GetType().FullName + ") can't read file " + p_cadFileName;
                                p_response = new ExceptionResponse(text);
                                return false;
                            }
                        }
                        catch (Base_Exception e)
                        {
                            Model.Clear();
                            p_response = ExceptionHandler.CreateResponse(e);
                            return false;
                        }
                    }
                }

                // transfer
                if (!ProgressStatus.WasCanceled())
                {
                    using (new Base_ProgressScope(ProgressStatus, 10))
                    {
                        try
                        {
                            // Transfer fills the model created above; a false result or a library
                            // exception both clear it.
                            if (!reader.Transfer(Model))
                            {
                                Model.Clear();
                                string text = "Reader (" + reader.GetType().FullName + ") can't create model for " + p_cadFileName;
                                p_response = new ExceptionResponse(text);
                                return false;
                            }
                        }
                        catch (Base_Exception e)
                        {
                            Model.Clear();
                            p_response = ExceptionHandler.CreateResponse(e);
                            return false;
                        }
                    }
                }
            }

            // A final check catches cancellation during any step; the model is cleared so a
            // canceled read never exposes partial data, and the response is left as it was.
            if (ProgressStatus.WasCanceled())
            {
                Model.Clear();
                return false;
            }

            return true;
        }
    }
}
