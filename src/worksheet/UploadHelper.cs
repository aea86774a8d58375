/*
 * Sends worksheet header and rows through TelsavanExcelAPI.UploadDataset and turns the validity of
 * the returned dataset into a ValidateResult, with a matching success or failure message.
 */
namespace RalraLio.worksheet {
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using RalraLio.core;
    using RalraLio.core.resource;
    using Newtonsoft.Json.Linq;

    class UploadHelper {
        public static async Task<RalraLio.core.ValidateResult> Upload(WorksheetDataset wsDataset, string userToken, List<string> header, List<List<CellValue>> body)
        {
               ValidateResult theResult = new ValidateResult(false);
               // Exceptions from the upload are not caught here and reach the awaiting caller.
               Dataset loadedDataset = await TelsavanExcelAPI.UploadDataset(wsDataset, userToken, header, body);
               theResult.isValid = loadedDataset.IsValid();
               theResult.message = loadedDataset.IsValid() ? "上传成功" : "上传失败";
               return theResult;
        }
    }
}
