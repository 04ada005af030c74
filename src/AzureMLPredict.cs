using System;
using System.IO;
using System.Net;
using Microsoft.Office.Interop.Excel;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AzureMLPrediction
{

     [Guid("AFD424D5-61D1-49b8-8196-23E0C09B15EB"), ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
    public class AzureMLPredict
    {

        private string helpuri;
        private string predictionuri;
        private string jsonschema;
        private int colnum;
        private string authkey;
        private Microsoft.Office.Interop.Excel.Range inputRange;
        private string outval;
        private string errval;
        private bool rowwise;

        //Get Json from help URL
        private void getJsonFromHttpHelp()
        {

            WebRequest wrGETURL;
            Stream dataStream;
            WebResponse wr;

            string line;
            errval = "";
            try
            {
                wrGETURL = WebRequest.Create(helpuri);
                wrGETURL.Method = "GET";
                wrGETURL.ContentType = "application/json; charset=utf-8";
                wr = wrGETURL.GetResponse();
                dataStream = wr.GetResponseStream();
            }
            catch (System.Exception e)
            {
                // On failure the schema stays as it was, and azurePredict and getJson return this
                // message.
                errval = "Failed to connect to REST API endpoint: " + e.Message + ". Please check the URL";
                return;
            }
            // The field names come from each "Parameter Name=" line up to " Type", and each gets
            // the placeholder value "0" followed by a comma.
            string jsonface = "{" +
                                @"  ""Id"": ""score00001""," +
                                @"  ""Instance"": {" +
                                @"    ""FeatureVector"": {";
            using (StreamReader reader = new StreamReader(dataStream))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    string[] tmp = line.Split(new string[] { "Parameter Name=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (tmp.Length > 1)
                    {
                        string[] tmp1 = tmp[1].Split(new string[] { " Type" }, StringSplitOptions.RemoveEmptyEntries);
                        jsonface += tmp1[0];
                        jsonface += ": \"0\",";
                    }
                }
            }
            //remove last comma
            jsonface = jsonface.Substring(0, jsonface.Length - 1);
            //add the rest
            jsonface += @"},    ""GlobalParameters"": {}  }}";

            jsonschema = jsonface; //return
        }

        //Do prediction for row at currRow (col index if columnwise)
        private void doPredictions(string jsonStr1, int currRow)
        {
            // The template's placeholder values are the single character 0, so every '0' after
            // "FeatureVector": is replaced, in order, by the next cell; a digit 0 inside a field
            // name after that point would also be consumed as a placeholder.
            string jsonStr = jsonStr1.Trim();
            byte[] byteArray = Encoding.UTF8.GetBytes(jsonStr);
            MemoryStream stream = new MemoryStream(byteArray);
            string output = "";
            char temp;
            bool endReached = false;
            int counter = jsonStr.Length;
            bool readFeatVector = false;
            string matcher = "\"FeatureVector\"";
            int matchLen = matcher.Length;
            int cellCounter = 1;
            //iterate through the whole string, pick up each "0" that appears within Feature Vector and replace it
            //with the entry from the sheet.  The way to tell is to look back and see if we have already encountered "Feature Vector"
            using (StreamReader reader = new StreamReader(stream))
            {
                // The counter bound stops the loop after at most Length+1 reads, so a stream that
                // never reports its end cannot loop forever.
                while ((!endReached) && (!reader.EndOfStream) && ((counter--) >= 0))
                {
                    temp = (char)reader.Read();
                    string toAdd = temp.ToString();
                    //get Feature Vector phrase
                    if (temp.Equals(':') && output.Length > matchLen && output.Substring(output.Length - matchLen, matchLen).ToLower().Equals(matcher.ToLower()))
                    {
                        readFeatVector = true;
                    }
                    if (readFeatVector && temp == '0')
                    {
                        //take next cell in that row
                        //an empty cell is sent as an empty value
                        toAdd = rowwise ? Convert.ToString(inputRange.Cells[currRow + 1, cellCounter].Value2) : Convert.ToString(inputRange.Cells[cellCounter, currRow + 1].Value2);
                        cellCounter++;
                    }
                    output += toAdd;
                }
            }
            getPrediction(output, currRow);
        }

        //Do actual prediction
        private void getPrediction(string postData, int currRow)
        {
            WebRequest request = null;
            try
            {
                // Create the web request
                request = WebRequest.Create(predictionuri);
                request.Method = "POST";
                request.ContentType = "application/json";

                //authentication, if needed
                if (authkey != "")
                {
                    request.Headers.Add(HttpRequestHeader.Authorization, String.Format("Bearer {0}", authkey));
                }

                using (Stream requestStream = request.GetRequestStream())
                {
                    using (StreamWriter writer = new StreamWriter(requestStream))
                    {
                        writer.Write(postData);
                    }
                }
                //get something back
                using (Stream responseStream = request.GetResponse().GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        string prediction = reader.ReadToEnd();
                        //remove quotes
                        prediction = System.Text.RegularExpressions.Regex.Replace(
                                    prediction, "\"", String.Empty);
                        //remember to split and clean
                        string[] pieces = prediction.Split(',');
                        // Each row's answer follows the earlier rows', after the same separator.
                        if (outval != "")
                            outval += ", ";
                        for (int i = 0; i < pieces.Length; i++)
                        {
                            // A separator goes before every piece except the first; with three pieces
                            // a,b,c the result is "a, b, c".
                            if (i > 0)
                                outval += ", ";
                            // Brackets and quotes are removed so a response such as ["1","2"] becomes
                            // 1, 2.
                            string hit = System.Text.RegularExpressions.Regex.Replace(pieces[i], "]", String.Empty);
                            if (hit.Contains("["))
                                hit = System.Text.RegularExpressions.Regex.Replace(hit, "\\[", String.Empty);
                            outval += hit;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                errval = "Failed to connect to prediction REST API endpoint: " + e.Message + ". Please check the URL.";
            }
        }

        //convert rest API URL to help URL
        private string convertRestToOdata(string uri1)
        {
            string[] tmpbits = uri1.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            string rval = tmpbits[0] + "//" + tmpbits[1] + "/odata/" + tmpbits[2]
                         + "/" + tmpbits[3] + "/" + tmpbits[4] + "/" + tmpbits[5] + "/$metadata";
            return rval;
        }

        //convert rest API URL to prediction URL
        private string convertRestToScore(string uri1)
        {
            string[] tmpbits = uri1.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            return tmpbits[0] + "//" + tmpbits[1] + "/" + tmpbits[2] + "/" + tmpbits[3] + "/" + tmpbits[4] + "/" + tmpbits[5] + "/score";

        }

        //change uri and key
        private void setUriAndKey(string uri, string key)
        {
            // An empty address or key keeps the values from an earlier call, so one call with full
            // settings lets later calls omit them.
            if (uri != "")
            {
                helpuri = convertRestToOdata(uri);
                predictionuri = convertRestToScore(uri);
            }
            if (key != "")
            {
                authkey = key;
            }
        }

        /// <summary>
        /// Each row (or column) is posted separately, and the first error stops the loop and is
        /// returned in place of any result.
        /// </summary>
        private string predict(string tmpjs)
        {
            //do predictions across range
            int iter = rowwise ? inputRange.Rows.Count : inputRange.Columns.Count;
            for (int currRow = 0; currRow < iter; currRow++)
            {
                // The error is cleared before each row so an earlier failure does not end this
                // run.
                errval = "";
                doPredictions(tmpjs, currRow);
                if (errval != "")
                {
                    return errval;
                }
            }
            return outval;
        }

        //Predictive function
        public string azurePredict(Microsoft.Office.Interop.Excel.Range inp, string uri, string key, int col)
        {
            setUriAndKey(uri, key);
            colnum = col;
            rowwise = true;
            inputRange = inp;
            outval = "";
            // The schema is fetched on every call here, while the fast variants use a given schema
            // or reuse whatever schema an earlier call left behind.
            getJsonFromHttpHelp(); //once, then rinse-repeat
            if (errval != "")
            {
                return errval;
            }
            return predict(jsonschema);
        }

        //Get scoring schema
        public string getJson(string uri = "", string key = "")
        {
            setUriAndKey(uri, key);
            getJsonFromHttpHelp();
            return errval != "" ? errval : jsonschema;
        }

        //Fast, JSON
        public string azureFastPredict(Microsoft.Office.Interop.Excel.Range inp, int numcols = -1, string jsonSchema1 = "", string uri = "", string key = "")
        {
            setUriAndKey(uri, key);
            colnum = numcols;
            rowwise = true;
            inputRange = inp;
            outval = "";
            // A given jsonSchema1 is used; else the stored schema from a previous getJson or
            // azurePredict call is.
            return predict(jsonSchema1 != "" ? jsonSchema1 : jsonschema);
        }

        //Fast, JSON for multi-row predictions
        public string azureFastPredictMultiRow(Microsoft.Office.Interop.Excel.Range inp)
        {
            //save old URL
            string oldUri = this.predictionuri;
            // The suffix is appended straight onto the score address, giving .../scoremultirow.
            this.predictionuri = predictionuri + "multirow";
            // Passing no address keeps the suffixed address in place for this one call, and it is
            // restored afterwards, even when the call throws.
            string tmp;
            try
            {
                tmp = azureFastPredict(inp);
            }
            finally
            {
                //set back
                this.predictionuri = oldUri;
            }
            return tmp;
        }

        //accept variants!
        public string vAzureFastPredict(Microsoft.Office.Interop.Excel.Range inp, int numcols = -1, string jsonSchema1 = "", string uri = "", string key = "")
        {
            // Only the first row of the given range is sent.
            return this.azureFastPredict(inp.Rows[1], numcols, jsonSchema1, uri, key);
        }

        //columnwise version
        public string hAzureFastPredict(Microsoft.Office.Interop.Excel.Range inp, int numcols = -1, string jsonSchema1 = "", string uri = "", string key = "")
        {
            // This sets columnwise mode for the rest of the object's life, until a rowwise
            // function sets it back.
            rowwise = false; //change from rowwise
            setUriAndKey(uri, key);
            colnum = numcols;
            inputRange = inp;
            outval = "";

            return predict(jsonSchema1 != "" ? jsonSchema1 : jsonschema);
        }


      #region ComRegisterFunction
        [ComRegisterFunction]
        public static void RegisterFunction(Type type)
        {
            // Marking the class Programmable lets the spreadsheet list it as an automation add-in.
            Registry.ClassesRoot.CreateSubKey(GetCLSIDSubKeyName(type,"Programmable")).Close();
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(GetCLSIDSubKeyName(type,"InprocServer32"), true);
            // The default value of InprocServer32 points at the runtime loader with a full path,
            // since a bare file name may not resolve.
            key.SetValue("", System.Environment.SystemDirectory + @"\mscoree.dll", RegistryValueKind.String);
            key.Close();
        }

        private static string GetCLSIDSubKeyName(Type type, string subKeyName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(@"CLSID\{");
            // Registry CLSID keys use the upper-case GUID inside braces, e.g.
            // CLSID\{AFD424D5-...}\Programmable.
            sb.Append(type.GUID.ToString().ToUpper());
            sb.Append(@"}\");
            sb.Append(subKeyName);

            return sb.ToString();
        }
        #endregion ComRegisterFunction

        #region ComUnregisterFunction
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type type)
        {
            // Passing false means a missing key does not throw during unregistration.
            Registry.ClassesRoot.DeleteSubKey(GetCLSIDSubKeyName(type, "Programmable"),false);
        }
        #endregion ComUnregisterFunction

    }


}
