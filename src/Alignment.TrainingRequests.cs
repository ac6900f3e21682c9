/*
 * Handlers for the Alignment component's training and calibration requests. Each reads typed or
 * JSON-encoded parameters from the posted Request, runs one or more worker methods of the
 * component, and posts a Response through the notification client service. Around camera work most
 * handlers turn CCD focus scoring off and then back on. FindSECenter also swaps the exposure time
 * and writes a wafer-stage output on every exit. Error responses carry either the worker's
 * ErrorCode or a numeric prefix such as 20001 joined directly to the error text, while successes
 * carry string results in a dictionary. ExchangeMetroUnit, NotifyUIEditStatus, ContinueMapTraining
 * and the abort handler only change state or log, and post nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.CoordinateTransfer;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using TALTALOR.PeripheralProxy.CCDProxy;
using TALTALOR.PeripheralProxy.FSProxy;
using TALTALOR.Common.Base;
using TALTALOR.RecipeManager.RecipeRepository;

namespace TALTALOR.Logical.AL
{
    public partial class Alignment : BaseComponent
    {
        /// <summary>
        /// Runs two phases in order: an axis alignment with rotation starting at the mark's
        /// reference position, then a wafer-stage mapping that is given the WSHorMapping.csv path.
        /// If either phase fails or throws, an error response is posted and the handler returns, so
        /// a Success response is posted only after both phases finish without failing.
        /// </summary>
        private void MetrocalWaferStageTraining(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "MetrocalWaferStageTraining --->>>");
            TemplateMark markInfo = null;
            // Cleared at entry so an abort flag left over from an earlier run cannot stop this
            // one. AbortMetrocalWaferStageTraining sets it again only while
            // isMetrocalWaferStageTraining is true.
            this.isAbortMetrocalWaferStageTraining = false;
            Cimetrix.CimControlFramework.Common.Commands.ICommandResult result;

            Request request = e.Request;
            Response response = null;

            Dictionary<string, string> MapDatas = new Dictionary<string, string>();

            // The mapping file path is built from the application base directory, so it follows
            // wherever the program runs from rather than the current working directory.
            string shareData = AppDomain.CurrentDomain.BaseDirectory + @"Data\WSMetrologyData\";
            string horMapping = shareData + "WSHorMapping.csv";

            try
            {
                // Each cast unboxes the parameter value, so a missing parameter or a value that is
                // not a boxed double throws before any motion starts; the outer catch turns that
                // into an error response with prefix 20002.
                var CellSizeX = (double)request.Parameters["CellSizeX"].GetValue();
                var CellSizeY = (double)request.Parameters["CellSizeY"].GetValue();
                var Diameter = (double)request.Parameters["Diameter"].GetValue();
                var EdgeExclusion = (double)request.Parameters["EdgeExclusion"].GetValue();
                // MarkInfo arrives as JSON text; its RefPosX and RefPosY are the starting
                // positions for both the alignment and the mapping phase.
                markInfo = JsonHelper.DeserializeJsonToObject<TemplateMark>(request.Parameters["MarkInfo"].GetValue().ToString());

                try
                {
                    // Focus scoring stays off for the whole phase and is switched back on in the
                    // finally block, so it is restored whether the phase succeeds, fails or
                    // throws.
                    mCCD.SetFocusScoreMode(false);
                    // vCoordinateX, vCoordinateY and markNo are component fields passed by ref, so
                    // the alignment results are left on the component. Only CellSizeY and the full
                    // diameter go to this phase; CellSizeX is first used by the mapping phase.
                    result = AxisAlignmentWithRotation(markInfo, ref vCoordinateX, ref vCoordinateY, ref markNo,markInfo.RefPosX, markInfo.RefPosY ,CellSizeY, Diameter, false);

                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.WARN, Name, "AxisAlignmentTraining Failed ---<<");
                        // A reported failure forwards the worker's ErrorCode unchanged, with no
                        // numeric prefix, unlike the exception path below.
                        response = new Response(e.Request, ResponseCode.Error, result.ErrorCode);
                        ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                        return;
                    }
                }
                catch (Exception ex)
                {        
                    Log.WriteExceptionCatch(Name, ex);
                    // The prefix is joined to the message with no separator; for example, an
                    // exception message "Timeout" becomes "20001Timeout".
                    String msg = 20001.ToString() + ex.Message; 
                    response = new Response(e.Request, ResponseCode.Error, msg);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }
                finally
                {
                    // The finally runs after the returns above too, so the cancel flag is cleared
                    // and focus scoring restored on every exit from this phase.
                    CancelAxisAlignmentTrainingFlag = false;
                    mCCD.SetFocusScoreMode(true);
                }


                try
                {
                    mCCD.SetFocusScoreMode(false);
                    // Set just before mapping starts so that an abort request arriving during
                    // mapping is accepted; the finally block clears it again.
                    this.isMetrocalWaferStageTraining = true;
                    // The radius is passed, not the diameter; for example, a Diameter of 300 is
                    // passed as 150.
                    result = ExecuteMetrocalWaferStageMapping(markInfo, markInfo.RefPosX, markInfo.RefPosY, CellSizeX, CellSizeY, Diameter / 2, EdgeExclusion, horMapping);

                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.WARN, Name, "MetrocalWaferMapTraining Failed ---<<");
                        response = new Response(e.Request, ResponseCode.Error, result.ErrorCode);
                        ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteExceptionCatch(Name, ex);
                    // The mapping phase shares prefix 20002 with the outer catch, so the code
                    // alone does not tell a mapping exception from a parameter-reading exception.
                    String msg = 20002.ToString() + ex.Message;
                    response = new Response(e.Request, ResponseCode.Error, msg);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }
                finally
                {
                    // Both flags are cleared on every exit from mapping, so a late abort request
                    // is ignored and the next run starts without a pending abort.
                    isMetrocalWaferStageTraining = false;
                    this.isAbortMetrocalWaferStageTraining = false;
                    mCCD.SetFocusScoreMode(true);
                }
            }
            catch (Exception ex)
            {
                // Reached by exceptions from parameter reading and deserialization, or thrown from
                // the finally blocks; the phases catch their own exceptions.
                isMetrocalWaferStageTraining = false;
                Log.WriteExceptionCatch(Name, ex);
                String msg = 20002.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Error, msg);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.WARN, Name, "MetrocalWaferStageTraining exception " + ex.ToString());
                return;
            }

            // Reached only when both phases returned results that did not fail.
            response = new Response(e.Request, ResponseCode.Success, string.Empty, MapDatas);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);

            Log.WriteIfEnabled(LogCategory.BCF, Name, "MetrocalWaferStageTraining ---<<<");
        }

        /// <summary>
        /// Sets the abort flag only while isMetrocalWaferStageTraining is true, so a request sent
        /// between runs has no effect; no response is posted.
        /// </summary>
        private void AbortMetrocalWaferStageTraining(object sender, RequestPostedEventArgs e)
        {
            if (isMetrocalWaferStageTraining)
                this.isAbortMetrocalWaferStageTraining = true;
        }

        /// <summary>
        /// Delegates to the parameterless ExchangeMetroUnit overload and logs the resulting
        /// Global.MetroUnitUseNow; no response is posted.
        /// </summary>
        private void ExchangeMetroUnit(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "ExchangeMetroUnit --->>>");
            ExchangeMetroUnit();
            Log.WriteIfEnabled(LogCategory.BCF, Name, string.Format("Metro unit change to {0}", Global.MetroUnitUseNow));
            Log.WriteIfEnabled(LogCategory.BCF, Name, "ExchangeMetroUnit ---<<<");
        }

        private void NotifyUIEditStatus(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "NotifyUIEditStatus --->>>");
            Request request = e.Request;
            CxValue isEdit;
            // When the key is absent, TryGetValue leaves isEdit null and the type check below
            // skips the update, so the current rotation setting is kept.
            request.Parameters.TryGetValue("IsEditingRecipe", out isEdit);
            if (isEdit is CxValue)
            {
                var value = isEdit.GetValue();
                if (value != null)
                {
                    // bool.TryParse writes false when the text is not a case-insensitive "True" or
                    // "False", so "true" enables rotation and "yes" disables it;
                    // SetImageRotationAngle is then called in either case.
                    bool.TryParse(value.ToString(), out this.mRotateImageEnable);
                    SetImageRotationAngle();
                }
            }
            Log.WriteIfEnabled(LogCategory.BCF, Name, "NotifyUIEditStatus ---<<<");
        }

        /// <summary>
        /// For Map Training
        /// </summary>
        private void TestPointVerify(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "TestPointVerify --->>>");
            // Set before any parameter is read; the exception and abort paths below clear it. The
            // abort flag is reset so that an earlier abort does not end this run.
            isWaferMapTraining = true;
            this.isAbortMapTraining = false;
            Response response = null;
            ICommandResult result = CommandResults.Succeeded;
            Request request = e.Request;
            try
            {
                // Three parameters arrive as JSON text. The diameter is stored in the mDiameter
                // field rather than a local, so it stays on the component after the request.
                WaferMap waferMap = JsonHelper.DeserializeJsonToObject<WaferMap>(request.Parameters["WaferMapInfo"].GetValue().ToString());
                PattenMessage pattenMessage = JsonHelper.DeserializeJsonToObject<PattenMessage>(request.Parameters["PatternMsg"].GetValue().ToString());
                TemplateMark golbalMark = JsonHelper.DeserializeJsonToObject<TemplateMark>(request.Parameters["GlobalMark"].GetValue().ToString());
                var CellSizeX = (double)request.Parameters["CellSizeX"].GetValue();
                var CellSizeY = (double)request.Parameters["CellSizeY"].GetValue();
                mDiameter = (double)request.Parameters["Diameter"].GetValue();
                var OnlyCalc = (bool)request.Parameters["OnlyCalc"].GetValue();
                Dictionary<string, string> rspData = new Dictionary<string, string>();
                try
                {
                    // pattenMessage is passed by ref, so VerifyTestPoint may replace the
                    // deserialized instance; OnlyCalc is passed through unchanged.
                    result = VerifyTestPoint(waferMap, ref pattenMessage, golbalMark, CellSizeX, CellSizeY, mDiameter,OnlyCalc);
                }
                catch (Exception ex)
                {
                    isWaferMapTraining = false;
                    Log.WriteExceptionCatch(Name, ex);
                    // Prefix 20019 is shared by this catch, reported failures and the outer catch.
                    String msg = 20019.ToString() + ex.Message;
                    response = new Response(e.Request, ResponseCode.Error, msg);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
	                    return;
		            }
		                
		            // An abort during verification is reported as an error response that still
		            // carries rspData, and so is a verification that ended on a failed pad.
		            if(isAbortMapTraining)
		            {
		                isWaferMapTraining = false;
		                response = new Response(e.Request, ResponseCode.Error, "Abort testpoint verify.", rspData); 
		            }
		            else if (result.Failed && !result.ErrorCode.Equals("NoPattern"))
		            {
		                // Reached only for failures whose ErrorCode is not "NoPattern"; for
		                // example, ErrorCode "Timeout" is posted as "20019Timeout".
		                response = new Response(e.Request, ResponseCode.Error, 20019.ToString() + result.ErrorCode, rspData);
		            }
		            else
		            {
		                // Also reached when the result failed with ErrorCode "NoPattern", so that
		                // case is reported as Success.
		                response = new Response(e.Request, ResponseCode.Success, string.Empty, rspData);
		            }      
		            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    Log.WriteIfEnabled(LogCategory.BCF, Name, "TestPointVerify ---<<<");
                }
                catch (Exception ex)
                {
	                // Covers exceptions from parameter reading and deserialization, and any
	                // exception thrown while building or posting the response.
	                isWaferMapTraining = false;
                    Log.WriteExceptionCatch(Name, ex);
                    String msg = 20019.ToString() + ex.Message;
                    response = new Response(e.Request, ResponseCode.Error, msg);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    Log.WriteIfEnabled(LogCategory.WARN, Name, "TestPointVerify exception " + ex.ToString());
               }
           }

        /// <summary>
        /// For Map Training
        /// </summary>
        private void ContinueMapTraining(object sender, RequestPostedEventArgs e)
        {
            // Only writes entry and exit log lines; nothing is read from the request and no
            // response is posted.
            Log.WriteIfEnabled(LogCategory.BCF, Name, "ContinueMapTraining --->>>");            
            Log.WriteIfEnabled(LogCategory.BCF, Name, "ContinueMapTraining ---<<<");
        }
        
        // Cell Size Training: calculate cell size for next step while input for twiggle cell;
        private void CellSizeTraining(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "CellSizeTraining --->>>");
            Request request = e.Request;
            Response response = null;
            ICommandResult result;
            TemplateMark markInfo = null; 
            // These reads and the deserialization sit outside the try below, so an exception here
            // leaves the handler without posting any response.
            var CellSizeX = (double)request.Parameters["CellSizeX"].GetValue();
            var CellSizeY = (double)request.Parameters["CellSizeY"].GetValue();
            double trainedWidth = 0;
            double trainedHeight = 0;
            markInfo= JsonHelper.DeserializeJsonToObject<TemplateMark>(request.Parameters["MarkInfo"].GetValue().ToString());
            Dictionary<string, string> rspData = new Dictionary<string, string>();
	        try
	        {
                // Focus scoring is restored by an explicit call on each path (failure, exception
                // and success) rather than by a finally block, so any new exit path needs its own
                // call.
                mCCD.SetFocusScoreMode(false);
	            // trainedWidth and trainedHeight start at 0 and are filled through ref. They are
	            // posted as text formatted with the current culture, so 12.5 may appear as "12,5"
	            // on some systems.
	            result =TraningCellSize(markInfo,markInfo.RefPosX, markInfo.RefPosY,CellSizeX, CellSizeY, ref trainedWidth, ref trainedHeight);
	            if (result.Failed)
	            {
                    mCCD.SetFocusScoreMode(true);
                    Log.WriteIfEnabled(LogCategory.WARN, Name, "TraningCellSize Failed ---<<");
	                response = new Response(e.Request, ResponseCode.Error, result.ErrorCode);
	                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
	                return;
	            } 
	        }
	        catch (Exception ex)
	        {
                mCCD.SetFocusScoreMode(true);
	            Log.WriteExceptionCatch(Name, ex);
                // Exceptions are reported with prefix 20003 joined to the exception message.
                String msg = 20003.ToString() + ex.Message;
	            response = new Response(e.Request, ResponseCode.Error, msg);
	            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
	            return;
	        }

            mCCD.SetFocusScoreMode(true);
            rspData["TrainedWidth"] = trainedWidth.ToString();
            rspData["TrainedHeight"] = trainedHeight.ToString();
            response = new Response(e.Request, ResponseCode.Success, string.Empty,rspData);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BCF, Name, "CellSizeTraining ---<<<");
        }

        // TestPointTraining
        private void TestPointTraining(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "TestPointTraining --->>>");
            ICommandResult result;
            Request request = e.Request;
            Response response = null;
            TemplateMark markInfo = null;
            TemplateMark padInfo = null;   
         
            var CellSizeX = (double)request.Parameters["CellSizeX"].GetValue();
            var CellSizeY = (double)request.Parameters["CellSizeY"].GetValue();
            // Enum.Parse matches names case-sensitively and throws for an unknown name. Because
            // this runs outside the try, a bad PosType posts no response.
            PositionTypeEnum posType = (PositionTypeEnum)Enum.Parse(typeof(PositionTypeEnum), (string)request.Parameters["PosType"].GetValue());
            double trainedPosX = 0;
            double trainedPosY = 0;
            markInfo = JsonHelper.DeserializeJsonToObject<TemplateMark>(request.Parameters["MarkInfo"].GetValue().ToString());
            padInfo = JsonHelper.DeserializeJsonToObject<TemplateMark>(request.Parameters["PadInfo"].GetValue().ToString());
            Dictionary<string, string> rspData = new Dictionary<string, string>();
	        try
	        {
                mCCD.SetFocusScoreMode(false);
	            // Both the mark and the pad templates are passed; the trained position comes back
	            // through the two ref values, which are posted on success.
	            result =TraningTestPointPos(markInfo,markInfo.RefPosX, markInfo.RefPosY, CellSizeX, CellSizeY, posType, padInfo, ref trainedPosX, ref trainedPosY);
	            if (result.Failed)
	            {
                    mCCD.SetFocusScoreMode(true);
                    Log.WriteIfEnabled(LogCategory.WARN, Name, "TraningTestPoint Failed ---<<");
	                response = new Response(e.Request, ResponseCode.Error, result.ErrorCode);
	                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
	                return;
	            } 
	        }
	        catch (Exception ex)
	        {
                mCCD.SetFocusScoreMode(true);
	            Log.WriteExceptionCatch(Name, ex);
                // Exceptions are reported with prefix 20004 joined to the exception message.
                String msg = 20004.ToString() + ex.Message;
	            response = new Response(e.Request, ResponseCode.Error, msg);
	            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
	            return;
	        }

            mCCD.SetFocusScoreMode(true);
            rspData["TrainedPosX"] = trainedPosX.ToString();
            rspData["TrainedPosY"] = trainedPosY.ToString();
            response = new Response(e.Request, ResponseCode.Success, string.Empty, rspData);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BCF, Name, "TestPointTraining ---<<<");
        }

        private void FindSECenter(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "FindSECenter --->>>");                      
            ICommandResult result;          
            Request request = e.Request;
            Response response = null;
            Dictionary<string, string> rspData = new Dictionary<string, string>();

            bool moveToSpot = false;
            bool autoFocus = false;
            // Both flags are optional in practice: any exception while reading either one falls
            // back to false for both.
            try
            {
                moveToSpot = (bool)request.Parameters["MoveToViewSpot"].GetValue();
                autoFocus = (bool)request.Parameters["AutoFocus"].GetValue();
            }
            catch(Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "FindSECenter Parameter error, use default."+ex.Message);
                moveToSpot = false;
                autoFocus = false;
            }

            try
            {
                mCCD.SetFocusScoreMode(false);
                // SetExposureTime signals failure with a non-zero return. The spot exposure is
                // used for the search, and the alignment exposure is restored afterwards on both
                // the exception and the normal path.
                if (mCCD.SetExposureTime(this.mFindSESpotExposureTime) != 0)
                {
                    Log.WriteIfEnabled(LogCategory.ERR, Name, "Reset exposure time failed");
                    mCCD.SetFocusScoreMode(true);
                    // Output 0,6 is written true on each exit after this point; the log below
                    // calls this opening the FS shutter. Here the write result is not checked.
                    mWaferStage.WriteOutput(0, 6, true).WaitForCompletion();
                    response = new Response(e.Request, ResponseCode.Error, "Set exposure time failed.");
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }
                // On success this call leaves the centre in mSECenterX and mSECenterY, which are
                // read into the response below.
                result = FindSECenter(moveToSpot, autoFocus);
            }
            catch (Exception ex)
            {
                mCCD.SetFocusScoreMode(true);
                if (mCCD.SetExposureTime(this.mAlignmentExposureTime) != 0)
                    Log.WriteIfEnabled(LogCategory.ERR, Name, "Reset exposure time failed");
                result= mWaferStage.WriteOutput(0, 6, true).WaitForCompletion();
                Log.WriteExceptionCatch(Name, ex);
                // On exception the response message is the raw exception text, with no numeric
                // prefix.
                response = new Response(e.Request, ResponseCode.Error, ex.Message);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            mCCD.SetFocusScoreMode(true);
            if (mCCD.SetExposureTime(this.mAlignmentExposureTime) != 0)
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Reset exposure time failed");

            // A failed output write is only logged and does not change the response that follows.
            if (mWaferStage.WriteOutput(0, 6, true).WaitForCompletion().Failed)
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Open FS shutter failed");

            if (result.Succeeded)
            {
                rspData.Add("SECenterX", mSECenterX.Value.ToString());
                rspData.Add("SECenterY", mSECenterY.Value.ToString());
            }
            else
            {
                // For example, ErrorCode "NotFound" becomes "20005NotFound"; rspData is still
                // empty at this point.
                String msg = 20005.ToString() + result.ErrorCode.ToString();
                response = new Response(e.Request, ResponseCode.Error, msg, rspData);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.ERR, Name, "FindSECenter Failed.---<<");
                return;
            }

            response = new Response(e.Request, ResponseCode.Success, string.Empty, rspData);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BCF, Name, "FindSECenter ---<<");
        }

        private void FindWSRotationCenter(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "FindWSRotationCenter --->>>");
            ICommandResult result;            
            Response response = null;
            Dictionary<string, string> rspData = new Dictionary<string, string>();

            try
            {
                mCCD.SetFocusScoreMode(false);
                // Focus scoring is off for the search and restored on both the exception and the
                // normal path.
                result = FindWSRotationCenter();
            }
            catch (Exception ex)
            {
                mCCD.SetFocusScoreMode(true);
                Log.WriteExceptionCatch(Name, ex);       
                // The error message joins the exception message and its stack trace.
                response = new Response(e.Request, ResponseCode.Error, ex.Message + ex.StackTrace);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            mCCD.SetFocusScoreMode(true);
            if (result.Succeeded)
            {
                // Each Value is cast to double before formatting, so it must hold a boxed double
                // or the cast throws outside any try.
                rspData.Add("CCDCenterX", ((double)mCCDCenterX.Value).ToString());
                rspData.Add("CCDCenterY", ((double)mCCDCenterY.Value).ToString());
            }
            else
            {
                // For example, ErrorCode "NotFound" becomes "20006NotFound".
                String msg = 20006.ToString() + result.ErrorCode.ToString(); 
                response = new Response(e.Request, ResponseCode.Error, msg, rspData);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.BCF, Name, "FindWSRotationCenter Failed.---<<");
                return;
            }

            response = new Response(e.Request, ResponseCode.Success, string.Empty, rspData);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BCF, Name, "FindWSRotationCenter ---<<");
        }

        private void FindWaferCenter(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "FindWaferCenter --->>>");
            ICommandResult result;
            Response response = null;
            Dictionary<string, string> rspData = new Dictionary<string, string>();
            try
            {
                // WaferDiameter is unboxed as int, not double as in the other handlers, so a boxed
                // double throws InvalidCastException and is posted as an error.
                var diameter = (int)e.Request.Parameters["WaferDiameter"].GetValue(); 
                result = FindCenterOfWafer(diameter);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                response = new Response(e.Request, ResponseCode.Error, ex.Message);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            if (result.Succeeded)
            {
                // On Carina machines the centre is derived from mCurrentUnitCoord as a
                // wafer-to-chuck offset converted from host to system coordinates. Other series
                // report the stored mCOWX and mCOWY values.
                if (mComponentsInfo.MachineSeries == MachineSeries.Carina)
                {
                    Coordinate_Transfer_BaseCode_Method.Coordinate waferCenter = TALTALOR.Common.CoordinateTransfer.CoordTransfer.GetOffset_WafertoChuck(mCurrentUnitCoord);
                    waferCenter = WaferCoordTransfer_HostToSystem(waferCenter);
                    rspData.Add("WaferCenterX", waferCenter.getX_().ToString());
                    rspData.Add("WaferCenterY", waferCenter.getY_().ToString());
                }
                else
                {
                    rspData.Add("WaferCenterX", mCOWX.ToString());
                    rspData.Add("WaferCenterY", mCOWY.ToString());
                }
            }
            else
            {
                // For example, ErrorCode "NotFound" becomes "20016NotFound".
                String msg = 20016.ToString() + result.ErrorCode.ToString(); 
                response = new Response(e.Request, ResponseCode.Error, msg, rspData);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.BCF, Name, "FindWaferCenter Failed.---<<");
                return;
            }

            response = new Response(e.Request, ResponseCode.Success, string.Empty, rspData);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BCF, Name, "FindWaferCenter ---<<");
        }

        private void CalculateSRStandardChuck(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BCF, Name, "CalculateSRStandardChuck --->>>");
            Response response;
            Dictionary<string, string> rspData = new Dictionary<string, string>();
            try
            {
                // The value is posted as its ToString text under SrStandardChuck; any exception is
                // posted as the raw exception message.
                var ret = CalculateSRStandardChuck();
                rspData.Add("SrStandardChuck", ret.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                response = new Response(e.Request, ResponseCode.Error, ex.Message);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
           
            response = new Response(e.Request, ResponseCode.Success, string.Empty, rspData);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BCF, Name, "CalculateSRStandardChuck <<<---");
        }
    }
}
