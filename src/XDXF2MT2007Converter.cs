/*
 * Converts XDXF dictionary files into SQLite files that hold a dictionary table of word and
 * translation pairs and a one-row dictionary_description table. It can convert one file or every
 * immediate subfolder that holds a dict.xdxf. Both entry points delete any existing target and
 * hand off to ReadXmlFile, which creates the schema, loads the XML, inserts rows inside one
 * transaction and reports each word through the shared BackgroundWorker. That worker's
 * CancellationPending flag is polled after each article. The errorMessage field carries the
 * outcome back to the caller.
 */
using System;
using System.IO;
using System.Xml;
using System.Data.SQLite;
using ProgressRoller;
using System.ComponentModel;

namespace XDXF2MT2007
{
    class XDXF2MT2007Converter
    {
        /// <summary>
        /// ReportProgress is called on it for every inserted word; a BackgroundWorker throws if
        /// WorkerReportsProgress is false, and that exception would be caught in ReadXmlFile and
        /// end the conversion as a failure.
        /// </summary>
        BackgroundWorker bw;

        /// <summary>
        /// Empty after a successful conversion; otherwise holds the cancellation text or the
        /// exception dump. ProcessFolder never resets it, so after a folder run it keeps the
        /// message of the last failed subfolder even if later ones succeed.
        /// </summary>
        private string errorMessage;
        public string ErrorMessage
        {
            get {
                return errorMessage;
            }
        }
         
        public XDXF2MT2007Converter(BackgroundWorker backgroundWorker)
        {
            bw=backgroundWorker;
            errorMessage="";
        }
        
        public void ProcessFile(string xdxfFile, string mtFile)
        {
            errorMessage="";
            
            if(File.Exists(mtFile)){
                File.Delete(mtFile);
            }
            
            // The bool result is dropped here, so callers learn the outcome only from
            // ErrorMessage.
            ReadXmlFile(xdxfFile,mtFile);
        }
        
        public void ProcessFolder(string folder)
        {
       		string[] directories = Directory.GetDirectories(folder);
   			for (int i = 0; i < directories.Length; i ++) {
				string xdxfFile = Path.Combine(directories[i], "dict.xdxf");
				// Example: subfolder C:\dicts\enru gives input C:\dicts\enru\dict.xdxf and output
				// C:\dicts\enru.dic, a file beside the subfolder rather than inside it.
				string mtFile = directories[i] + ".dic";
 				if (File.Exists(xdxfFile))
   				{
     				if (File.Exists(mtFile))
     				{ 
     					File.Delete(mtFile);
   					}      			
   					// A cancelled conversion stops the folder, so no later subfolder gets a file.
   					if (!ReadXmlFile(xdxfFile, mtFile) && bw.CancellationPending)
   					{
   						return;
   					}
  				}
			}
        }

        /// <summary>
        /// Returns true only when every step through the commit succeeds; returns false with
        /// errorMessage set on cancellation or any exception.
        /// </summary>
        private bool ReadXmlFile(string xdxfFile, string mtFile)
        {
            bool isReadSuccess=true;

			// The tables are created before the transaction starts, so a failed or cancelled run
			// still leaves a .dic file with the empty schema.
			SQLiteConnection.CreateFile(mtFile);
            var conn = new SQLiteConnection("Data Source=\"" + mtFile + "\"");

            conn.Open();
            
            using(var cmd = new SQLiteCommand("",conn))
            {
                cmd.CommandText="create table dictionary(  original_word varchar, translated_word varchar)";
                cmd.ExecuteNonQuery();
				
                cmd.CommandText="create table dictionary_description(description varchar)";
                cmd.ExecuteNonQuery();
			}
            
			Console.WriteLine(AppDomain.CurrentDomain.BaseDirectory);

            using (var transaction = conn.BeginTransaction())
            {
                using (var cmd = new SQLiteCommand(conn)) 
                {
                    XmlTextReader reader=null;
                    try{
                        reader = new XmlTextReader (xdxfFile);
                        // DTD processing is ignored and both resolvers are null, so loading skips
                        // DTD declarations and resolves no external resources.
                        reader.DtdProcessing = DtdProcessing.Ignore;
                        reader.XmlResolver = null;

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(reader);
                        
                        // Only the inner markup of the first full_name element is stored; without
                        // one, a fixed fallback text is written instead.
                        XmlNodeList listDescription=doc.GetElementsByTagName("full_name");
                        DictionaryDescription dictionaryDescription=new DictionaryDescription();
                        
                        if(listDescription.Count>0){
	                        dictionaryDescription.Description=listDescription[0].InnerXml;
						}else{
							dictionaryDescription.Description="Нет описания";
						}
                        
                        cmd.CommandText="insert into dictionary_description (description) values (@description)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@description", dictionaryDescription.Description);
                        cmd.ExecuteNonQuery();
                        
                        // Articles are taken from ar elements, and from article elements only when
                        // no ar element exists at all.
                        XmlNodeList arList=doc.GetElementsByTagName("ar");
                        
                        if(arList.Count==0){
                        	arList=doc.GetElementsByTagName("article");
                        }
                        
						string text="";
                        
                        ProgressData pData=new ProgressData();
                        pData.File=xdxfFile;
                        pData.Words=0;
                        foreach (XmlNode element in arList)
                        {
                            if(element.HasChildNodes){
                                // The first child's text is the headword; articles whose first
                                // child is empty or whitespace are skipped and not counted.
                                if(element.FirstChild.InnerText.Trim()!=""){
                                    DictionaryItem dictionaryItem=new DictionaryItem();

									// Example: <ar><k>Cat</k><def>a pet</def></ar> gives headword
									// "cat" and translation "<k>Cat</k></br>a pet"; only def and
									// kref tags are rewritten, and single quotes become double
									// quotes in both values.
									text=element.InnerXml;
									text=text.Replace("<def>","</br>");
									text=text.Replace("</def>","");
									text=text.Replace("<kref>","");
									text=text.Replace("</kref>","");
									
                                    dictionaryItem.OriginalWord=element.FirstChild.InnerText.Trim().ToLower().Replace("'","\"");
                                    dictionaryItem.TranslatedWord=text.Replace("'","\"");

                                    pData.Words++;
                                    // The percentage is always 0, and the same ProgressData
                                    // instance is passed each time with its running count.
                                    bw.ReportProgress(0, pData);
                                    cmd.CommandText="insert into dictionary (original_word, translated_word) values (@originalWord, @translatedWord)";
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("@originalWord", dictionaryItem.OriginalWord);
                                    cmd.Parameters.AddWithValue("@translatedWord", dictionaryItem.TranslatedWord);
                                    cmd.ExecuteNonQuery();
                                }

                            }
                            // Checked after every article, skipped ones included; returning here
                            // leaves the transaction uncommitted, so none of this run's rows are
                            // kept.
                            if (bw.CancellationPending)
							{
                                reader.Close();
                                conn.Close();
                                errorMessage="Отменено пользователем.";
                                return false;	
							}
                        }
                        
                        cmd.Parameters.Clear();
                        // The index is built after all inserts and inside the transaction, so it
                        // is committed together with the rows.
                        cmd.CommandText="CREATE INDEX words_index ON dictionary (original_word)";
                        cmd.ExecuteNonQuery();
                        
                        transaction.Commit();
                        reader.Close();
                    }catch(Exception ex){
                        errorMessage="Exception: "+ex.ToString();
                        if(reader!=null){
                            reader.Close();
                        }
                        isReadSuccess=false;
                    }
                }
            }

            conn.Close();

            return isReadSuccess;
        }


    }
}
