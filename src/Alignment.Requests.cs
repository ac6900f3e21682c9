/*
 * Maps posted request names to handler methods and implements several of them. Each handler reads
 * typed or JSON parameters from the request, runs a camera or alignment step, and answers with a
 * Response that carries either a result code or string parameters. The training handlers turn the
 * camera's focus-score mode off while they work and restore it before answering. The cancel and
 * abort handlers post no response: they only set flags, so they have an effect only when a running
 * handler later checks those flags. The handlers share state through fields such as markNo,
 * mRefCellX, mRefCellY, vCoordinateX, vCoordinateY and the training flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;

using TALTALOR.Common.Base;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;
using TALTALOR.PeripheralProxy.CCDProxy;
using TALTALOR.PeripheralProxy.FSProxy;
using TALTALOR.RecipeManager.RecipeRepository;


namespace TALTALOR.Logical.AL
{
    public partial class Alignment : BaseComponent
    {
        /// <summary>
        /// Register the notification service services pertaining to this class.
        /// </summary>
        protected override void RegisterNotificationServiceServices()
        {
            // The second argument is the request name clients post, and it is matched as written.
            // For example, "DetermineCow" is routed to FindWaferCenter.
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "AxisAlign", "none", "Alignment", AxisAlignmentTraining);
            // CancelAxisAlign does not stop AxisAlign by itself; its handler only raises
            // CancelAxisAlignmentTrainingFlag, which AxisAlignmentTraining clears in its finally
            // block when its request ends.
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "CancelAxisAlign", "none", "Alignment", CancelAxisAlignmentTraining);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "MoveCartesianAbs", "none", "Alignment", MoveCartesianAbs);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "MoveCartesianRel", "none", "Alignment", MoveCartesianRel);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "FlatOrientation", "none", "Alignment", FlatOrientation);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "MoveToZeroRz", "none", "Alignment", MoveToZeroRz);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "MoveToCCDCenter", "none", "Alignment", MoveToCCDCenter);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "FindSECenter", "none", "Alignment", FindSECenter);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "FindWSRotationCenter", "none", "Alignment", FindWSRotationCenter);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "FindWaferCenter", "none", "Alignment", FindWaferCenter);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "CalculateSRStandardChuck", "none", "Alignment", CalculateSRStandardChuck);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "CalibrateCCDRotation", "none", "Alignment", CalibrateCCDRotation);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "AutoCalibrateCCDRotation", "none", "Alignment", AutoCalibrateCCDRotation);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "PatternRecognition", "none", "Alignment", PatternRecognition);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "WaferMapTraining", "none", "Alignment", WaferMapTraining);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TestPointVerify", "none", "Alignment", TestPointVerify);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "ContinueMapTraining", "none", "Alignment", ContinueMapTraining);
            // AbortWaferMapTraining only sets isAbortMapTraining, and only while
            // isWaferMapTraining is already true, so its effect depends on which handlers ran
            // before it.
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "AbortWaferMapTraining", "none", "Alignment", AbortWaferMapTraining);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "CellSizeTraining", "none", "Alignment", CellSizeTraining);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TestPointTraining", "none", "Alignment", TestPointTraining);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "WSImgCordCalculate", "none", "Alignment", WSImgCordCalculate);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "CordPolarToCartesian", "none", "Alignment", CordPolarToCartesian);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "AutoDefineWaferMap", "none", "Alignment", AutoDefineWaferMap);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "DetermineCow", "none", "Alignment", FindWaferCenter);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "GetImage", "none", "Alignment", GetImage);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "MetrocalWaferStageTraining", "none", "Alignment", MetrocalWaferStageTraining);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "AbortMetrocalWaferStageTraining", "none", "Alignment", AbortMetrocalWaferStageTraining);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "ExchangeMetroUnit", "none", "Alignment", ExchangeMetroUnit);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "NotifyUIEditStatus", "none", "Alignment", NotifyUIEditStatus);

            // Always call the base last and make sure to return
            base.RegisterNotificationServiceServices();
        }

        /// <summary>
        /// Capture wafer image
        /// </summary>
        private void GetImage(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "GetImage --->>>");
            // Marks map training as active and clears any pending abort. These handlers reset
            // isWaferMapTraining only inside WaferMapTraining, so after this image request an
            // abort request will still set isAbortMapTraining even though no training loop runs
            // here.
            isWaferMapTraining = true;
            isAbortMapTraining = false;
            Request request = e.Request;
            Response response = null;
            int imageWidth = 0;
            int imageHeight = 0;
            // MarkNo is read before the try, so a missing parameter or a value not boxed as int
            // throws out of the handler without posting any Response.
            int markNo = (int)request.Parameters["MarkNo"].GetValue();
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            byte[] image;
            double imageAngle;

            try
            {
                //get image data
                image = mCCD.GetRealTimeImgDataByte(ImageUsage.WaferStage, out imageWidth, out imageHeight);
                // A null buffer is treated as a user-manual outcome rather than an exception, and
                // the response text is only the numeric AlignmentResult code.
                if (image == null)
                {
                    //user mannual, image data is null, return
                    string errorString = ((int)AlignmentResult.UserManua).ToString();
                    response = new Response(e.Request, ResponseCode.Failure, errorString);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                //get image data error, return
                string errorString = (int)AlignmentResult.ErrorOccurred + ex.Message;
                response = new Response(e.Request, ResponseCode.Failure, errorString);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            imageAngle = 0;
            // Angle stays 0 unless DisplayMode is 2. In that mode the best match of mark markNo in
            // the wafer-stage image supplies the rotation angle reported to the client.
            if (ParameterBase.AL.DisplayMode.Value == 2)
            {
                Log.WriteIfEnabled(LogCategory.TraceInfo, Name, "GetMarkBestScore --->>>");
                mCCD.GetMarkBestScore(markNo, ImageUsage.WaferStage, out imageAngle, true);
                Log.WriteIfEnabled(LogCategory.TraceInfo, Name, "GetMarkBestScore --->>> rotated angle: {0}", imageAngle);
            }

            // All values travel as strings: width, height and angle through ToString, where the
            // double uses the current culture, and the raw bytes Base64-encoded. For example, a
            // 4-byte buffer becomes an 8-character Base64 string.
            parameters["Width"] = imageWidth.ToString();
            parameters["Height"] = imageHeight.ToString();
            parameters["Angle"] = imageAngle.ToString();
            parameters["ImageData"] = Convert.ToBase64String(image);

            response = new Response(e.Request, ResponseCode.Success, string.Empty, parameters);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "GetImage ---<<<");
        }

        /// <summary>
        /// The function to auto define wafer map, include auto align wafer center, auto define wafer map row col, ref cell etc.
        /// </summary>
        private void AutoDefineWaferMap(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "AutoDefineWaferMap --->>>");
            // Sets the same flags as GetImage. Because only WaferMapTraining clears
            // isWaferMapTraining, the flag stays true after this request ends.
            isWaferMapTraining = true;
            isAbortMapTraining = false;
            Cimetrix.CimControlFramework.Common.Commands.ICommandResult result;
            Request request = e.Request;
            Response response = null;
            TemplateMark markInfo = null;
            // These values and MarkInfo are parsed before the try, so a missing parameter, a value
            // not boxed as double, or malformed JSON escapes the handler without a Response. If
            // deserialization yields null, the log call inside the try fails instead, and that is
            // reported as ErrorOccurred.
            double waferDiameter = (double)request.Parameters["Diameter"].GetValue();
            double nominalHeight = (double)request.Parameters["NominalHeight"].GetValue();
            double nominalWidth = (double)request.Parameters["NominalWidth"].GetValue();
            double waferCellSizeX = 0;
            double waferCellSizeY = 0;

            markInfo = JsonHelper.DeserializeJsonToObject<TemplateMark>((string)request.Parameters["MarkInfo"].GetValue());

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            try
            {
                // Focus scoring is switched off before the overload runs and switched back on
                // before each response below.
                mCCD.SetFocusScoreMode(false);
                Log.WriteIfEnabled(LogCategory.Diagnostic, Name, "AutoDefineWaferMap {0},{1},{2},{3},{4},{5}",
                    waferDiameter, markInfo.RefPosX, markInfo.RefPosY, markInfo.MarkWidth, markInfo.MarkHeight, markInfo.Angle);
                // The cell sizes come back through ref. The markNo field is also passed by ref, so
                // any value the overload writes there stays in the field after this request.
                result = AutoDefineWaferMap(markInfo, waferDiameter, nominalHeight, nominalWidth, ref markNo, ref waferCellSizeX, ref waferCellSizeY);
                Log.WriteIfEnabled(LogCategory.Diagnostic, Name, "AutoDefineWaferMap {0},{1}", waferCellSizeX, waferCellSizeY);
                // On failure the overload's own ErrorCode is sent back as the response text,
                // rather than an AlignmentResult code built here.
                if (result.Failed)
                {
                    mCCD.SetFocusScoreMode(true);
                    Log.WriteIfEnabled(LogCategory.Error, Name, "AutoDefineWaferMap Failed ---<<");
                    response = new Response(e.Request, ResponseCode.Failure, result.ErrorCode);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }

                parameters["CellSizeX"] = waferCellSizeX.ToString();
                parameters["CellSizeY"] = waferCellSizeY.ToString();
                // The reference cell is read from the fields mRefCellX and mRefCellY, not from the
                // call's ref outputs, so it reports whatever those fields hold when the overload
                // returns.
                parameters["RefCellX"] = mRefCellX.ToString();
                parameters["RefCellY"] = mRefCellY.ToString();
                Log.WriteIfEnabled(LogCategory.Diagnostic, Name, "AutoDefineWaferMap,CellSizeX:{0},CellSizeY:{1},RefCellPosX:{2},RefCellPosY:{3},  ---<<<",
                    waferCellSizeX, waferCellSizeY, mRefCellX, mRefCellY);
            }
            catch (Exception ex)
            {
                // The returns skip the restore after the try, so focus-score mode is turned back
                // on here and in the failed branch as well.
                mCCD.SetFocusScoreMode(true);
                Log.WriteExceptionCatch(Name, ex);
                string errorString = ((int)AlignmentResult.ErrorOccurred).ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Failure, errorString);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            mCCD.SetFocusScoreMode(true);
            response = new Response(e.Request, ResponseCode.Success, string.Empty, parameters);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "AutoDefineWaferMap ---<<<");
        }

        #region Axis Alignment

        /// <summary>
        /// Cancel axis alignment training request
        /// </summary>
        private void CancelAxisAlignmentTraining(object sender, RequestPostedEventArgs e)
        {
            // This handler only sets the flag. AxisAlignmentWithRotation clears it when it starts,
            // so a cancel posted while no alignment runs does not cancel the next one.
            CancelAxisAlignmentTrainingFlag = true;
        }

        /// <summary>
        /// Runs axis alignment with rotation from the mark's reference position. CellSizeY and
        /// Diameter feed the routine, along with the fields vCoordinateX, vCoordinateY and markNo
        /// passed by ref, so new values written to them persist after the request.
        /// </summary>
        private void AxisAlignmentTraining(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "AxisAlignmentTraining --->>>");
            Cimetrix.CimControlFramework.Common.Commands.ICommandResult AxisAlignmentWithRotationCommandResult;
            Request request = e.Request;
            Response response = null;
            TemplateMark markInfo = null;
            double waferCellSizeX = (double)request.Parameters["CellSizeX"].GetValue();
            double waferCellSizeY = (double)request.Parameters["CellSizeY"].GetValue();
            double waferDiameter = (double)request.Parameters["Diameter"].GetValue();

            markInfo = JsonHelper.DeserializeJsonToObject<TemplateMark>((string)request.Parameters["MarkInfo"].GetValue());

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            try
            {
                #region Parse Position Parameters for Recipe
                mCCD.SetFocusScoreMode(false);
                AxisAlignmentWithRotationCommandResult = AxisAlignmentWithRotation(
                    markInfo, ref vCoordinateX, ref vCoordinateY, ref markNo, markInfo.RefPosX, markInfo.RefPosY, waferCellSizeY, waferDiameter, false);
                if (AxisAlignmentWithRotationCommandResult.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "AxisAlignmentTraining Failed ---<<");
                    // A failure forwards the routine's ErrorCode. The catch below instead puts the
                    // AxisAlignmentFailed code in front of the exception message, with no
                    // separator.
                    response = new Response(e.Request, ResponseCode.Failure, AxisAlignmentWithRotationCommandResult.ErrorCode);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }

                // X and Y are the reference-cell fields, not the vCoordinateX and vCoordinateY
                // fields that were passed by ref.
                parameters["X"] = mRefCellX.ToString();
                parameters["Y"] = mRefCellY.ToString();
                #endregion
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                string errorString = ((int)AlignmentResult.AxisAlignmentFailed).ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Failure, errorString);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
            finally
            {
                // The finally block runs on all three exits: success, the failure return and the
                // catch return. It clears the cancel flag and restores focus scoring, so the
                // earlier returns need no cleanup of their own.
                CancelAxisAlignmentTrainingFlag = false;
                mCCD.SetFocusScoreMode(true);
            }

            response = new Response(e.Request, ResponseCode.Success, string.Empty, parameters);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "AxisAlignmentTraining ---<<<");
        }

        /// <summary>
        /// Auto define wafer cell map, cell size and training wafer cell pointer positions
        /// </summary>
        private void WaferMapTraining(object sender, RequestPostedEventArgs e)
        {
            TemplateMark markInfo = null;
            // Unlike the other handlers, parameter parsing sits inside the outer try, so bad input
            // is reported as WaferMapTrainingFailed. The abort flag is cleared on entry so an
            // abort left over from earlier cannot stop this run.
            isAbortMapTraining = false;
            Response response = null;
            try
            {
                Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "WaferMapTraining --->>>");
                Cimetrix.CimControlFramework.Common.Commands.ICommandResult WaferMapTraningCommandResult;
                Request request = null;
                request = e.Request;
                double cellSizeX = (double)request.Parameters["CellSizeX"].GetValue();
                double cellSizeY = (double)request.Parameters["CellSizeY"].GetValue();
                List<Cell> cellInfo = new List<Cell>();
                IEnumerable<CxValue> substrateInfo = (IEnumerable<CxValue>)request.Parameters["CellList"].GetValue();

                #region Get the cell info and mark info from RP

                foreach (CxValue cell in substrateInfo)
                {
                    Cell cellValue = JsonHelper.DeserializeJsonToObject<Cell>((string)cell.GetValue());
                    // Only cells whose CellStatus is nonzero are trained, and their offsets start
                    // from zero. For example, a list of five cells with two at status 0 trains
                    // three cells and returns three.
                    if (cellValue.CellStatus != 0)
                    {
                        cellValue.Celldx = 0;
                        cellValue.Celldy = 0;
                        cellInfo.Add(cellValue);
                    }
                }

                markInfo = JsonHelper.DeserializeJsonToObject<TemplateMark>((string)request.Parameters["MarkInfo"].GetValue());

                #endregion Get the cell info and mark info from RP

                double startX = markInfo.RefPosX;
                double startY = markInfo.RefPosY;
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                try
                {
                    mCCD.SetFocusScoreMode(false);
                    // pointOffset holds one sample collector per kept cell, matched to cellInfo by
                    // position; each pass appends one Dx, Dy and Score per cell.
                    List<PointInfo> pointOffset = new List<PointInfo>();
                    int i = 0;
                    // Three passes give three samples per cell. The logging and averaging loops
                    // below index samples 0 to loopCount - 1, so they rely on every pass having
                    // completed.
                    int loopCount = 3;

                    foreach (Cell cell in cellInfo)
                    {
                        PointInfo newPoint = new PointInfo();
                        pointOffset.Add(newPoint);
                    }

                    // The flag is set only now, so an AbortWaferMapTraining posted while the cell
                    // list is being parsed is ignored by its handler unless an earlier request
                    // left the flag true.
                    isWaferMapTraining = true;

                    for (int j = 0; j <= loopCount; j++)
                    {
                        // Abort is checked between passes and once after the last one. An abort
                        // posted during a pass takes effect after TraningWaferMap returns, and the
                        // caller gets a Cancel response rather than Failure.
                        if (!isAbortMapTraining)
                        {
                            if (j == loopCount)
                                break;
                            // startX and startY go by ref, so each pass begins where the previous
                            // one left them, and the response reports their values after the third
                            // pass. cellInfo is also passed by ref and read back afterwards for
                            // this pass's Celldx, Celldy and Score.
                            WaferMapTraningCommandResult = TraningWaferMap(markInfo, ref startX, ref startY, markInfo.MarkCol, 
                                markInfo.MarkRow, cellSizeX, cellSizeY, ref cellInfo);
                            // A failed pass discards the samples gathered so far, restores focus
                            // scoring and resets both flags before answering with the pass's
                            // ErrorCode.
                            if (WaferMapTraningCommandResult.Failed)
                            {
                                mCCD.SetFocusScoreMode(true);
                                Log.WriteIfEnabled(LogCategory.Error, Name, "TrainingWaferMap Failed ---<<");
                                response = new Response(e.Request, ResponseCode.Failure, WaferMapTraningCommandResult.ErrorCode);
                                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                                isWaferMapTraining = false;
                                isAbortMapTraining = false;
                                return;
                            }

                            i = 0;
                            // Relies on cellInfo keeping its count and order through
                            // TraningWaferMap. A longer list would index past the end of
                            // pointOffset and end in the catch as WaferMapTrainingFailed.
                            foreach (Cell cell in cellInfo)
                            {
                                pointOffset[i].Dx.Add(cell.Celldx);
                                pointOffset[i].Dy.Add(cell.Celldy);
                                pointOffset[i].Score.Add(cell.Score);
                                i++;
                            }
                        }
                        else 
                        {
                            Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "Reset  isAbortMapTraining value to false ---<<");
                            isAbortMapTraining = false;
                            isWaferMapTraining = false;
                            mCCD.SetFocusScoreMode(true);

                            response = new Response(e.Request, ResponseCode.Cancel, "Abort Wafer Trainning");
                            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                            return;//abort map trainning
                        }
                    }

                    for (int j = 0; j < pointOffset.Count; j++)
                    {
                        // Every sample is prefixed with ", ", so each logged string starts with a
                        // comma. For example, samples 0.1, 0.2 and 0.3 log as ", 0.1, 0.2, 0.3".
                        string strPointDx = "";
                        string strPointDy = "";
                        string strPointScore = "";

                        for (int c = 0; c < loopCount; c++)
                        {
                            strPointDx = strPointDx + ", " + pointOffset[j].Dx[c].ToString();
                            strPointDy = strPointDy + ", " + pointOffset[j].Dy[c].ToString();
                            strPointScore = strPointScore + ", " + pointOffset[j].Score[c].ToString();

                        }
                        Log.WriteIfEnabled(LogCategory.Diagnostic, Name, string.Format("Point No.{0}.Dx = {1}", j, strPointDx));
                        Log.WriteIfEnabled(LogCategory.Diagnostic, Name, string.Format("Point No.{0}.Dy = {1}", j, strPointDy));
                        Log.WriteIfEnabled(LogCategory.Diagnostic, Name, string.Format("Point No.{0}.Score = {1}", j, strPointScore));

                        // Each cell's three samples are reduced to one value by
                        // CalculateAverageAndCutEdge. That value overwrites the last pass's values
                        // in cellInfo, and cellInfo is what the response serializes.
                        double averageDx = CalculateAverageAndCutEdge(pointOffset[j].Dx);
                        double averageDy = CalculateAverageAndCutEdge(pointOffset[j].Dy);
                        double averageScore = CalculateAverageAndCutEdge(pointOffset[j].Score);

                        Log.WriteIfEnabled(LogCategory.Diagnostic, Name, string.Format("Point No.{0}.Dx Average = {1}", j, averageDx));
                        Log.WriteIfEnabled(LogCategory.Diagnostic, Name, string.Format("Point No.{0}.Dy Average = {1}", j, averageDy));
                        Log.WriteIfEnabled(LogCategory.Diagnostic, Name, string.Format("Point No.{0}.Score Average = {1}", j, averageScore));

                        cellInfo[j].Celldx = averageDx;
                        cellInfo[j].Celldy = averageDy;
                        cellInfo[j].Score = averageScore;
                    }
                }
                catch (Exception ex)
                {
                    // Handles errors from the passes and the averaging by restoring focus scoring
                    // and clearing the training flag; isAbortMapTraining is left as it was.
                    mCCD.SetFocusScoreMode(true);
                    isWaferMapTraining = false;
                    Log.WriteExceptionCatch(Name, ex);
                    string errorString = ((int)AlignmentResult.WaferMapTrainingFailed).ToString() + ex.Message;
                    response = new Response(e.Request, ResponseCode.Failure, errorString);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }

                // On success isWaferMapTraining is not cleared, so a later AbortWaferMapTraining
                // still sets the abort flag until the next WaferMapTraining clears it on entry.
                parameters["StartX"] = startX.ToString();
                parameters["StartY"] = startY.ToString();

                // CellList returns only the trained cells, those with nonzero status, serialized
                // as one JSON array string instead of the per-cell strings the request sent.
                parameters["CellList"] = JsonHelper.SerializeObject(cellInfo);

                mCCD.SetFocusScoreMode(true);
                response = new Response(e.Request, ResponseCode.Success, string.Empty, parameters);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.BtsFlow, Name, "WaferMapTraining ---<<<");
            }
            catch (Exception ex)
            {
                // Catches parsing errors, which happen before focus scoring is switched off, and
                // errors raised after the inner try. It posts the same failure code as the inner
                // catch and also logs the full exception text.
                isWaferMapTraining = false;
                Log.WriteExceptionCatch(Name, ex);
                string errorString = ((int)AlignmentResult.WaferMapTrainingFailed).ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Failure, errorString);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.Error, Name, "WaferMapTraining exception " + ex.ToString());
            }
        }

        /// <summary>
        /// Request the abort wafer map trainning
        /// </summary>
        private void AbortWaferMapTraining(object sender, RequestPostedEventArgs e)
        {
            // Posts no response. The flag set here is read by WaferMapTraining between its passes
            // and is ignored unless isWaferMapTraining is already true.
            if (isWaferMapTraining)isAbortMapTraining = true;
        }
        #endregion
    }
}
