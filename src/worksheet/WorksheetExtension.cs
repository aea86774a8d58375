/*
 * Links worksheets in the active workbook to datasets by storing a serialized WorksheetDataset
 * string in a worksheet custom property under the DSINFO key. Writing goes through
 * SetWorksheetDataset, which hands the string to SetWorksheetCustomProperty. Reading goes through
 * GetWorksheetDataset, which finds the property by scanning the sheet's properties and parses its
 * value. ActivateDatasetWorksheet and DatasetHasRelatedWorksheet both read every sheet this way
 * and compare dsId. WorksheetNameForDataset builds a sheet name within 31 characters, adding the
 * first five characters of dsId when the name is too long or already taken.
 */
using RalraLio.core;
using Microsoft.Office.Interop.Excel;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using System;

namespace RalraLio.worksheet
{
    class WorksheetExtension
    {
        public static Worksheet currentWorkSheet(){
            Worksheet activeSheet = Globals.ThisAddIn.Application.ActiveSheet;
            return activeSheet;
        }
        
        /// <summary>
        /// Activates the first sheet, in workbook order, whose stored dsId equals the dataset's.
        /// Sheets without the property are skipped, and if nothing matches, the active sheet stays
        /// as it was.
        /// </summary>
        public static void ActivateDatasetWorksheet(DatasetIdentity dataset)
        {
            String dsId = dataset.dsId;
            Workbook workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                WorksheetDataset wsDataset = GetWorksheetDataset(sheet);
                if (wsDataset != null)
                {
                    if(wsDataset.dsId == dsId)
                    {
                        sheet.Activate();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// With a null wsDataset the new sheet keeps Excel's default name and gets no property. The
        /// name is set before the property, so if the name assignment throws, no dataset is stored
        /// on the sheet.
        /// </summary>
        public static Worksheet CreateNewWorksheet(WorksheetDataset wsDataset){
            Workbook workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            Worksheet newSheet = workbook.Worksheets.Add();

            if(wsDataset != null)
            {
                newSheet.Name = wsDataset.name;
                SetWorksheetDataset(newSheet, wsDataset);
            }
            return newSheet;
        }

        /// <summary>
        /// Uses the same scan and dsId match as ActivateDatasetWorksheet but only reports whether a
        /// match exists.
        /// </summary>
        public static Boolean DatasetHasRelatedWorksheet(DatasetIdentity dataset)
        {
            String dsId = dataset.dsId;
            Boolean result = false;
            Workbook workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                WorksheetDataset wsDataset = GetWorksheetDataset(sheet);
                if (wsDataset != null)
                {
                    if (wsDataset.dsId == dsId)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Examples: a 40-character name becomes its first 26 characters plus 5 of dsId, 31 in all.
        /// An unused 20-character name is kept as is. A taken 20-character name becomes 25
        /// characters, and a taken 28-character name is cut to 26 plus 5. A name of exactly 31
        /// characters goes through the clash check. Whenever the suffix is used, dsId needs at
        /// least 5 characters, or Substring throws.
        /// </summary>
        public static string WorksheetNameForDataset(string dsName, string dsId)
        {
            string wsName = "unKnown";

            if(dsName.Length > 31)
            {
                wsName = dsName.Substring(0, 26) + dsId.Substring(0, 5);
            }
            else
            {
                Boolean hasSameName = HasSameNameWorksheet(dsName);
                if(hasSameName)
                {
                    if(dsName.Length > 26)
                    {
                        wsName = dsName.Substring(0, 26) + dsId.Substring(0, 5);
                    }
                    else
                    {
                        wsName = dsName + dsId.Substring(0, 5);
                    }
                }
                else{
                    wsName = dsName;
                }
            }
            return wsName;
        }

        public static Boolean HasSameNameWorksheet(String dsName)
        {
            Workbook workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                // Excel refuses a name that differs from another sheet's only in case.
                if(String.Equals(sheet.Name, dsName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Updates the value in place when the name already exists and adds a property otherwise,
        /// so repeated calls keep one property per name.
        /// </summary>
        public static void SetWorksheetCustomProperty(Worksheet sheet, string propertyName, Object value)
        {
            CustomProperty customProperty = GetWorksheetCustomProperty(sheet, propertyName);
            if (customProperty != null)
            {
                customProperty.Value = value;
            }
            else
            {
                sheet.CustomProperties.Add(propertyName, value);
            }
        }

        public static void SetWorksheetDataset(Worksheet sheet, WorksheetDataset wsDataset)
        {
            if(wsDataset != null)
            {
                SetWorksheetCustomProperty(sheet, TelsavanPropertyKey.DSINFO, wsDataset.ToString());
            }
        }

        /// <summary>
        /// The match on Name is exact and case-sensitive. Returns the first match, or null when the
        /// sheet has no property of that name.
        /// </summary>
        public static CustomProperty GetWorksheetCustomProperty(Worksheet sheet, string propertyName)
        {
            CustomProperty customProperty = null;
            var item = sheet.CustomProperties.GetEnumerator();
            while (item.MoveNext())
            {
                CustomProperty itemPro = (CustomProperty)item.Current;
                if (itemPro.Name == propertyName)
                {
                    customProperty = itemPro; break;
                }
            }
            return customProperty;
        }

        public static WorksheetDataset GetWorksheetDataset(Worksheet sheet)
        {

            CustomProperty customProperty = GetWorksheetCustomProperty(sheet, TelsavanPropertyKey.DSINFO);
            if(customProperty != null)
            {
                // The value is cast to string because SetWorksheetDataset stores it as
                // wsDataset.ToString().
                String dsInfoStr = (string)customProperty.Value;
                return WorksheetDataset.Parse(dsInfoStr);
            }
            return null;
        }
    }
}
