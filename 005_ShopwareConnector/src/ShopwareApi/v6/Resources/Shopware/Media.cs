/*
 * Media API resource that looks up media by file name and extension and uploads files. Upload
 * first calls GetByFileName and reuses the id of any match; otherwise it creates an empty media
 * entry in the given folder through Add. It then posts the file at dateiPfad to that media's
 * upload action and turns any errors in the response into a single exception that lists them all.
 * Failures are logged as warnings and rethrown.
 */
using RestSharp;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Media;
using System;
using System.Collections.Generic;
using brideTor;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Error;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class Media : BaseResource<Models.Shopware.Media.Media> {
        public Media(ApiClient client) : base(client) {
            this.resourceUrl = "media";
        }

        /// <summary>
        /// Builds a search body with page 1, limit 1 and an AND of two equals filters, so at most
        /// one match comes back; returns null when Search yields null or an empty list.
        /// </summary>
        public Models.Shopware.Media.Media GetByFileName (string fileName, string fileExtension) { 
            string q = @"
            {
                ""page"":1,
                ""limit"":1,
                ""filter"":[ {
                    ""type"":""multi"",
                    ""operator"":""AND"",
                    ""queries"" :[ 
                        { 
                            ""type"":""equals"",
                            ""field"":""fileName"",
                            ""value"":""" + fileName + @"""
                        },
                        {
                            ""type"":""equals"",
                            ""field"":""fileExtension"",
                            ""value"":""" + fileExtension + @"""
                        }
                    ]
                }],
                ""total-count-mode"":1
            }";

            List<Models.Shopware.Media.Media> suchergebnis = Search(q);
            if (suchergebnis != null && suchergebnis.Count > 0) {
                return suchergebnis[0];
            }
            return null;
        }

        public string Upload(string mediaIdFolderId, string uploadFileName, string uploadFileExtension, string dateiPfad) {
            try {
                // Zunächst prüfen, ob bereits ein Media-Eintrag mit angegebenen  fileName+fileExtension vorhanden ist
                // Wenn ja, dieses verwenden, sonst neu anlegen
                Models.Shopware.Media.Media vorhandeneMedia = this.GetByFileName(uploadFileName, uploadFileExtension);
                string mediaId;
                if (vorhandeneMedia != null) {
                    mediaId = vorhandeneMedia.id;
                } else {
                    // The new entry sets only the folder; the file name and extension are passed
                    // with the upload below.
                    Models.Shopware.Media.Media m = new Models.Shopware.Media.Media();
                    m.mediaFolderId = mediaIdFolderId;
                    mediaId = this.Add(m);
                }
                
                // Dann die Media upload-URL konstruieren
                string url = "_action/media/" + mediaId + "/upload";
                // und versuchen, die Datei für diese URL hochzuladen

                string resultString = ExecuteUpload(url, uploadFileName, uploadFileExtension, Method.POST, dateiPfad);

                // The response is parsed only for its errors list, since the id is already known
                // from the lookup or from Add.
                BaseArrayResponse<Media>  uploadResponse = ConvertResponseStringToObject<BaseArrayResponse<Media>>(resultString); 
                if ( uploadResponse != null && uploadResponse.errors != null && uploadResponse.errors.Count > 0) { 
                    string fehlertext = "Beim Versuch, einen Add API-Call abzusetzten trat folgender Fehler auf: \n";
                    // With two errors, fehlertext holds the header followed by two
                    // Code/Status/Bezeichnung/Detail blocks, each line ending in a newline, plus a
                    // Source/Pointer line where one is set.
                    foreach (Error fehler in uploadResponse.errors) { 
                        fehlertext += "Code: " + fehler.code + "\nStatus: " + fehler.status + "\nBezeichnung: " + fehler.title + "\nDetail: " + fehler.detail + "\n";
                        if (!String.IsNullOrEmpty(fehler.source.pointer)) {
                            fehlertext += "Source/Pointer: " + fehler.source.pointer + "\n";
                        }
                    }
                    throw new Exception(fehlertext);   
                }
                // Returns the media id from the lookup or from Add, not one read from the upload
                // response.
                return mediaId; 
            } catch (Exception ex) { 
                // Lookup, Add and upload failures all reach this point, are logged as warnings and
                // are then rethrown to the caller.
                SimpleLog.Warning("Update(): " + ex.Message, true);
                throw ex;
            } 
        }

    }
}
