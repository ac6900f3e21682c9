/*
 * Serves host requests for the alignment component and measures the wafer map's cell pitch. Each
 * request handler reads its parameters from the posted Request and calls the camera,
 * pattern-recognition or wafer-stage helpers of this partial class. It then posts a Succeeded or
 * Rejected Response through the notification service. A rejected response carries a numeric prefix
 * for that operation, followed directly by the helper's error code or the exception message.
 * Handlers share results through fields such as the match coordinates, score, markNo and mZeroRz.
 * AutoDefineWaferMap chains matches and neighbour-mark searches, each step gated on the previous
 * one's success, to find the reference cell and the cell size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using TALTALOR.Common.Base;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.CoordinateTransfer;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;
using TALTALOR.Metrology.AF;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using TALTALOR.PeripheralProxy.CCDProxy;
using TALTALOR.PeripheralProxy.FSProxy;
using TALTALOR.RecipeManager.RecipeRepository;
using PatternRecognitionLibrary;

namespace TALTALOR.Logical.AL
{
    public partial class Alignment : BaseComponent
    {
        #region event handlers

        /// <summary>
        /// ccd旋转角度校正指令执行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CalibrateCCDRotation(Object sender, RequestPostedEventArgs e)
        {
            // The image is loaded and the template built before the try, so a bad TemplateFullPath
            // or unreadable file throws out of the handler and no response is posted.
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "CalibrateCCDRotation --->>>");
            ICommandResult commandResult;

            Response response = null;
            Request request = e.Request;
            TemplateMark markInfo = new TemplateMark();
            string templateFullPath = (string)(request.Parameters["TemplateFullPath"].GetValue());

            //从对应图片的widht height 得到mark的模板
            Bitmap bitmap = new Bitmap(templateFullPath);
            int markImgHeight = bitmap.Height;
            int markImgWidth = bitmap.Width;
            byte[] markData = null;
            MathLib.GetImgByteData(bitmap, out markData);
            bitmap.Dispose();
            BuildAlgoParams(markData, markImgHeight, markImgWidth, ref markInfo);
            // A zero AlignRangeX is set after BuildAlgoParams so that it overrides whatever range
            // BuildAlgoParams filled in for this calibration.
            markInfo.AlgoParameter.AlignRangeX = 0;

            try
            {
                // Focus-score mode stays off only while the calibration overload runs; both the
                // catch and the normal path switch it back on, so a failed calibration does not
                // leave it off.
                mCCD.SetFocusScoreMode(false);
                commandResult = CalibrateCCDRotation(markInfo);
            }
            catch (Exception ex)
            {
                mCCD.SetFocusScoreMode(true);
                TALTALOR.Common.Logging.Log.WriteExceptionCatch(Name, ex);
                // An exception is reported with its bare message and no numeric prefix, unlike a
                // failed command result below.
                response = new Response(e.Request, ResponseCode.Rejected, ex.Message);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
            mCCD.SetFocusScoreMode(true);
            //将结果返回给上位机
            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            if (commandResult.Succeeded)
            {
                // These values are read from fields that the calibration overload leaves behind
                // from its last match, not from commandResult.
                retMsg["PixX"] = mPRCompoentCoordinateX.ToString();
                retMsg["PixY"] = mPRCompoentCoordinateY.ToString();
                retMsg["MarkNo"] = markNo.ToString();
                retMsg["Score"] = mPRCompoentAlignmentScore.ToString();
                // The "R" entry takes the stage's Y actual position; "Rz" takes the Rz actual
                // position, both at the moment of the reply.
                retMsg["R"] = ((double)mWaferStage.mYActualPosition.Value).ToString();
                retMsg["Rz"] = ((double)mWaferStage.mRzActualPosition.Value).ToString();

                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "CalibrateCCDRotation:PixX={0},PixY={1} ---<<",
                   retMsg["PixX"], retMsg["PixY"]);
            }
            else
            {
                // The prefix and error code are joined with no separator, so an error code "E5"
                // would give the message "200075".
                string errCodeResult = 20007.ToString()+ commandResult.ErrorCode;
                // The empty retMsg is still attached to the rejected response.
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult, retMsg);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "CalibrateCCDRotation Failed. ---<<");
            }
            // This closing log line is written on both the success and the failure branch.
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "CalibrateCCDRotation ---<<");
        }

        /// <summary>
        /// ccd陀螺仪校正旋转角度
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AutoCalibrateCCDRotation(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "AutoCalibrateCCDRotation --->>>");
            ICommandResult commandResult;

            Response response = null;

            try
            {
                // Focus-score mode is off for the whole gyro calibration and restored on both the
                // exception and the normal path.
                mCCD.SetFocusScoreMode(false);
                commandResult = AutoCalibrateCCDRotation();
            }
            catch (Exception ex)
            {
                mCCD.SetFocusScoreMode(true);
                Log.WriteExceptionCatch(Name, ex);
                response = new Response(e.Request, ResponseCode.Rejected, ex.Message);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
            mCCD.SetFocusScoreMode(true);

            //将结果返回给上位机
            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            // This handler tests Failed first and shares the 20007 prefix with
            // CalibrateCCDRotation, so the host cannot tell the two calibrations apart by prefix
            // alone.
            if (commandResult.Failed)
            {
                string errCodeResult = 20007.ToString() + commandResult.ErrorCode;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult, retMsg);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);

                Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "AutoCalibrateCCDRotation Failed. ---<<");
            }
            else
            {
                // The reported rotation is the constAngle held by the pattern-recognition
                // component after the calibration has run.
                retMsg["CamRotation"] = mPRComponent.constAngle.ToString();

                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);

                Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "AutoCalibrateCCDRotation done ---<<");
            }
        }

        /// <summary>
        /// pr
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PatternRecognition(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "PatternRecognition --->>>");


            Response response = null;
            Request request = e.Request;
            TemplateMark markInfo = null;

            // Deserialization runs outside the try, so malformed JSON throws out of the handler
            // with no response. A JSON null yields a null markInfo, which fails on markInfo.Angle
            // inside the try and is rejected with 20008.
            markInfo = JsonHelper.DeserializeJsonToObject<TemplateMark>((string)(request.Parameters["MarkInfo"].GetValue()));

            double rotation = 0.0;

            try
            {
                mCCD.SetFocusScoreMode(false);
                // The search rotation is derived from the mark's angle and the current zero
                // direction mZeroRz. The match then writes the markNo field and the coordinate and
                // score fields read below.
                CalcCurRotation(markInfo.Angle, mZeroRz, ref rotation);
                GetImgDataAndMatching(markInfo, rotation,ref markNo,"");
            }
            catch (Exception ex)
            {
                // Only an exception rejects this request; there is no command result to test, so a
                // match that returns normally is always reported as Succeeded.
                mCCD.SetFocusScoreMode(true);
                Log.WriteExceptionCatch(Name, ex);
                string errCodeResult = 20008.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            retMsg["PixX"] = mPRCompoentCoordinateX.ToString();
            retMsg["PixY"] = mPRCompoentCoordinateY.ToString();
            retMsg["MarkNo"] = markNo.ToString();
            retMsg["Score"] = mPRCompoentAlignmentScore.ToString();
            // Focus-score mode is restored after the reply values are copied, but before the
            // response is posted.
            mCCD.SetFocusScoreMode(true);
            response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "PatternRecognition:PixX={0},PixY={1} ---<<",
                retMsg["PixX"], retMsg["PixY"]);
        }

        /// <summary>
        /// 将调正当前零度方向
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FlatOrientation(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "FlatOrientation --->>>");


            Response response = null;
            Request request = e.Request;
            // The cast requires WaferDiameter to arrive as an int, and it runs outside the try, so
            // a missing or differently typed value throws with no response.
            int waferDiameter = (int)(request.Parameters["WaferDiameter"].GetValue());
            try
            {
                ICommandResult result = FlatOrientation(waferDiameter);
                // A failed command result is turned into an exception carrying its error code, so
                // both failure kinds reach the host through the one catch with prefix 20018.
                if (result.Failed)
                    throw new Exception(result.ErrorCode);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                string errCodeResult = 20018.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            // mZeroRz is logged here because it is the zero direction that MoveToZeroRz and
            // PatternRecognition read.
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "FlatOrientation:ZeroRz={0} ---<<", mZeroRz);
        }

        /// <summary>
        /// 直角坐标绝对移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoveCartesianAbs(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "MoveCartesianAbs --->>>");
            Request request = e.Request;
            Response response = null;

            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            // CordX and CordY are read outside any try, so a missing or non-double value ends the
            // handler without a response.
            double moveX = (double)(request.Parameters["CordX"].GetValue());
            double moveY = (double)(request.Parameters["CordY"].GetValue());
            double moveRz = 0;
            // Only Aligner machines use a rotation target. On any other series CordRz is never
            // read and the move is made with Rz 0.
            if (mComponentsInfo.MachineSeries == MachineSeries.Aligner)
            {

                try
                {
                    // On an Aligner a missing or unreadable CordRz is not an error; it falls back
                    // to 0 and the move still runs.
                    moveRz = (double)(request.Parameters["CordRz"].GetValue());
                }
                catch
                {
                    Log.WriteIfEnabled(LogCategory.Trace, Name, "CordPolarToCartesian(Donot get parm CordRz , machine is FD)");
                    moveRz = 0;
                }

            }

            try
            {
                // A failed command result is rethrown as an exception so that it shares the 20009
                // rejection path with real exceptions.
                ICommandResult result = Move2PointAbs(moveX, moveY, moveRz);
                if (result.Failed)
                    throw new Exception(result.ErrorCode);

            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                string errCodeResult = 20009.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "MoveCartesianAbs ---<<");
        }

        /// <summary>
        /// 直角坐标相对移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoveCartesianRel(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "MoveCartesianRel --->>>");

            Request request = e.Request;
            Response response = null;

            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            // CordX and CordY are read outside any try here as well, so a bad value posts no
            // response.
            double moveX = (double)(request.Parameters["CordX"].GetValue());
            double moveY = (double)(request.Parameters["CordY"].GetValue());

            double moveRz = 0;
            // As in MoveCartesianAbs, Rz is read only on an Aligner and defaults to 0 when absent,
            // but here it is a relative offset, so 0 means no rotation.
            if (mComponentsInfo.MachineSeries == MachineSeries.Aligner)
            {

                try
                {
                    moveRz = (double)(request.Parameters["CordRz"].GetValue());
                }
                catch
                {
                    Log.WriteIfEnabled(LogCategory.Trace, Name, "CordPolarToCartesian(Donot get parm CordRz , machine is FD)");
                    moveRz = 0;
                }

            }

            try
            {
                // A failed relative move is rethrown so that it is reported with prefix 20010, the
                // same as an exception.
                ICommandResult result = Move2PointRel(moveX, moveY, moveRz);
                if (result.Failed)
                    throw new Exception(result.ErrorCode);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                string errCodeResult = 20010.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "MoveCartesianRel ---<<");
        }

        /// <summary>
        /// 获取WS原点直角坐标系坐标
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WSImgCordCalculate(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "WSImgCordCalculate --->>>");

            Response response = null;

            #region 添加绝对移动回正后再进行wslocater计算，需要添加等待

            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            try
            {
                // The handler blocks until the feedback positions of R, X and Rz complete, so the
                // coordinates below are taken after those axes have reported.
                mWaferStage.AxisFeedBackPosition(Axis.R).WaitForCompletion();
                mWaferStage.AxisFeedBackPosition(Axis.X).WaitForCompletion();
                mWaferStage.AxisFeedBackPosition(Axis.Rz).WaitForCompletion();
                double curX = 0;
                double curY = 0;
                double curRz = 0;
                double vR = 0;
                double fsZ = 0;

                // The four outputs are filled in place. curRz serves both as the system Rz and as
                // the polar angle stored below.
                GetWaferCoordNow(ref curX, ref curY, ref curRz, ref vR);

                //新增高度测量功能
                fsZ = mAutoFocus.mFocusSensor.mCurrentUnitMeasureResult;

                // GetWaferCoordNow has already taken the stage mapping off X and Y, so the values
                // stored and reported are the mapped ones, while curRz and vR are left unchanged.
                mSystemX.Value = curX;
                mSystemY.Value = curY;
                mSystemRz.Value = curRz;
                mPointWaferPolarR.Value = vR;
                mPointWaferPolarRz.Value = curRz;

                retMsg["WSX"] = curX.ToString();
                retMsg["WSY"] = curY.ToString();
                retMsg["R"] = vR.ToString();
                // Rz is reported to the host as curRz, the value also stored in mSystemRz and
                // mPointWaferPolarRz and sent with the event.
                retMsg["Rz"] = curRz.ToString();
                retMsg["FSZ"] = fsZ.ToString();
                
                // The event carries the five fields just written, so subscribers see the same
                // values as the host reply.
                ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted, mSystemX, mSystemY, mSystemRz, mPointWaferPolarR, mPointWaferPolarRz);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(this.Name, ex);
                // Any failure while waiting, reading or raising the event rejects the request with
                // prefix 20012 and posts no partial values.
                string errCodeResult = 20012.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
            #endregion

            response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "WSImgCordCalculate ---<<<");
        }


        /// <summary>
        /// 极坐标转化为直角坐标
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CordPolarToCartesian(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "CordPolarToCartesian --->>>");
            Request request = e.Request;
            Response response = null;

            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            double vOutCartesianX = 0;
            double vOutCartesianY = 0;
            double vOutCartesianRz = 0;

            try
            {
                double cordX = 0;
                // Only an Aligner reads CordX, and a missing one falls back to 0. On other
                // machines cordX stays 0 and is never used, because the other branch does not take
                // it.
                if (mComponentsInfo.MachineSeries == MachineSeries.Aligner)
                {

                    try
                    {
                        cordX = (double)(request.Parameters["CordX"].GetValue());
                    }
                    catch
                    {
                        Log.WriteIfEnabled(LogCategory.Trace, Name, "CordPolarToCartesian(Donot get parm cordX , machine is FD)");
                        cordX = 0;
                    }
                }
               
                // CordR and CordRz are required on every machine series; a missing one is caught
                // below and rejected with 20013.
                double cordR = (double)(request.Parameters["CordR"].GetValue());
                double cordRz = (double)(request.Parameters["CordRz"].GetValue());


                if (mComponentsInfo.MachineSeries == MachineSeries.Aligner)
                {

                    if (mComponentsInfo.MachineSeries == MachineSeries.Aligner)
                    {
                        // The host angle is converted to radians for the transfer and converted
                        // back to an angle after the host-to-system step, so CartesianRz is
                        // returned in the host's angle units.
                        cordRz = MathLib.AngleOppositeToRadian(cordRz);
                        // The image half width and half height are passed as both pairs of centre
                        // arguments, so the transfer uses the image centre for both.
                        CoordTransfer.GetWaferCoordNow(this.mCurrentUnitCoord, cordX, cordR, cordRz, mImgHalfWidth, mImgHalfHeight, mImgHalfWidth, mImgHalfHeight,
                                            ref vOutCartesianX, ref vOutCartesianY, ref vOutCartesianRz);
                        // Only X, Y and Rz carry values into the host-to-system transfer; the
                        // other three coordinate components are 0.
                        Coordinate_Transfer_BaseCode_Method.Coordinate waferCoord = new Coordinate_Transfer_BaseCode_Method.Coordinate(vOutCartesianX, vOutCartesianY, 0, 0, 0, vOutCartesianRz);
                        Coordinate_Transfer_BaseCode_Method.Coordinate retCoordinate = this.WaferCoordTransfer_HostToSystem(waferCoord);
                        vOutCartesianX = retCoordinate.getX_();
                        vOutCartesianY = retCoordinate.getY_();
                        vOutCartesianRz = retCoordinate.getRz_();
                        vOutCartesianRz = MathLib.RadianOppositeToAngle(vOutCartesianRz);
                    }
                }
                else
                {
                    // On a non-Aligner machine only X and Y are computed, so CartesianRz is
                    // reported as 0.
                    WSPolarToCartesianCalculate(cordR, cordRz, ref vOutCartesianX, ref vOutCartesianY);
                }

                // The stage mapping is removed from X and Y on both branches before reporting. Rz
                // is not passed to it and is left as computed.
                SubStageMapping(ref vOutCartesianX, ref vOutCartesianY);
                retMsg["CartesianX"] = vOutCartesianX.ToString();
                retMsg["CartesianY"] = vOutCartesianY.ToString();
                retMsg["CartesianRz"] = vOutCartesianRz.ToString();
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                string errCodeResult = 20013.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            // The logged values are the final ones sent to the host; a rejected request returns
            // before this line and logs nothing here.
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, string.Format("CordPolarToCartesian(X:{0},Y:{1},Rz:{2}) ---<<<", vOutCartesianX, vOutCartesianY, vOutCartesianRz));
        }

        /// <summary>
        /// 旋转至0°
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoveToZeroRz(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "MoveToZeroRz --->>>");
            Response response = null;
            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            try
            {
                // The axis moves to mZeroRz, and the handler blocks until the move completes, so
                // the response reflects the finished move.
                ICommandResult cr = mWaferStage.AxisMovePosition(Axis.Rz, mZeroRz).WaitForCompletion();
                if (cr.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "Move to zerorz failed, error code:{0}", cr.ErrorCode);
                    // A failed move and a thrown exception both use prefix 20014, but only the
                    // failed move writes an extra error log line first.
                    string errCodeResult = 20014.ToString() + cr.ErrorCode;
                    response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                string errCodeResult = 20014.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "MoveToZeroRz, mZeroRz:{0}---<<<", mZeroRz.ToString());
        }

        /// <summary>
        /// 移动XY使得对应坐标系的点到CCD中心
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoveToCCDCenter(Object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "MoveToCCDCenter --->>>");
            Request request = e.Request;
            Response response = null;
            Dictionary<string, string> retMsg = new Dictionary<string, string>();
            try
            {
                // Unlike the move handlers, CordX and CordY are read inside the try, so a missing
                // parameter is rejected with 20015 instead of leaving the request unanswered.
                double cordX = (double)(request.Parameters["CordX"].GetValue());
                double cordY = (double)(request.Parameters["CordY"].GetValue());
                Log.WriteIfEnabled(LogCategory.Trace, Name, "MoveToCCDCenter CordX={0},CordY={1}", cordX, cordY);
                // The stage moves X and Y only, with no rotation, to bring the given point to the
                // camera centre.
                MoveToCCDCenterWithoutRotate(cordX, cordY);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionCatch(Name, ex);
                string errCodeResult = 20015.ToString() + ex.Message;
                response = new Response(e.Request, ResponseCode.Rejected, errCodeResult);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }

            response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, retMsg);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "MoveToCCDCenter ---<<<");
        }

        #endregion

        #region AutoDefineWaferMap

        /// <summary>
        /// 自动定义MapMap
        /// </summary>
        /// <param name="markInfo">用于定义waferMap的global Mark</param>
        /// <param name="diameter">晶圆直径</param>
        /// <param name="nominalHeight">半导体芯片的实际名义高度，static die高度</param>
        /// <param name="nominalWidth">半导体芯片的实际名义宽度,static die宽度</param>
        /// <param name="cellSizeX">芯片X大小</param>
        /// <param name="cellSizeY">芯片Y大小</param>
        /// <returns></returns>
        public ICommandResult AutoDefineWaferMap(TemplateMark markInfo, double diameter, double nominalHeight, double nominalWidth, ref int markNo, ref double cellSizeX, ref double cellSizeY)
        {
            // Each later step runs only while commandResult is still Succeeded, so the first
            // failure skips every remaining move and search and is returned as is.
            ICommandResult commandResult = CommandResults.Succeeded;
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "AutoDefineWaferMap --->>>");
            // 由于MarkNo任意精度为1um，但是坐标系统精度为0.1um,所以从初始对准位置进行采图匹配的位置可能会有1um的误差（给自动定位MapMap时造成1um的误差），
            // 所以特重New一个搜索范围配置MarkNo 1180，精度达到0.1um

            markInfo.AlgoParameter.AlignRangeX = 1180;

            double vCellWidth = nominalWidth;
            double vCellHeight = nominalHeight;

            double vFirstMarkPosX = 0, vFirstMarkPosY = 0, vSecMarkPosX = 0, vSecMarkPosY = 0, vThirdMarkPosX = 0, vThirdMarkPosY = 0;

            // The first mark is matched at the recipe reference position; its matched position
            // becomes the origin for both neighbour searches.
            commandResult = MoveAndMatch(markInfo, markInfo.RefPosX, markInfo.RefPosY, ref vFirstMarkPosX, ref vFirstMarkPosY, ref markNo);

            //找第二个 global Mark,Y+	
            if (commandResult.Succeeded)
                commandResult = FindAdjacentGlobalMark(vFirstMarkPosX, vFirstMarkPosY + vCellHeight, 0, 0.4, markInfo, diameter / 2, ref vSecMarkPosX, ref vSecMarkPosY);

            Log.WriteIfEnabled(LogCategory.Trace, Name, "AutoDefineWaferMap:-1(startX:{0}, startY{1}, vFirstMarkPosX:{2},vFirstMarkPosY:{3},vSecMarkPosX:{4}, vSecMarkPosY:{5}) --->>>",
                markInfo.RefPosX, markInfo.RefPosY, vFirstMarkPosX, vFirstMarkPosY, vSecMarkPosX, vSecMarkPosY);


            //计算yPitch,vCellHeight.
            double yPitch = Math.Abs(vSecMarkPosY - vFirstMarkPosY);

            //r轴对准1，微调r轴角度
            // xy轴，回参考点1
            //pr，获取相应的xy坐标

            //Axis alignment
            if (commandResult.Succeeded)
                commandResult = AxisAlignmentWithRotation(markInfo, ref vCoordinateX, ref vCoordinateY, ref markNo, vFirstMarkPosX, vFirstMarkPosY, yPitch, diameter, false);

            Log.WriteIfEnabled(LogCategory.Trace, Name, "AutoDefineWaferMap-2(startX:{0}, startY{1}, vFirstMarkPosX:{2},vFirstMarkPosY:{3},vSecMarkPosX:{4}, vSecMarkPosY:{5}) --->>>",
              markInfo.RefPosX, markInfo.RefPosY, vFirstMarkPosX, vFirstMarkPosY, vSecMarkPosX, vSecMarkPosY);


            //查找mark
            //----xy轴，回参考点

            if (commandResult.Succeeded)
                commandResult = MoveAndMatch(markInfo, markInfo.RefPosX, markInfo.RefPosY, ref vFirstMarkPosX, ref vFirstMarkPosY, ref markNo);

            Log.WriteIfEnabled(LogCategory.Trace, Name, "AutoDefineWaferMap-3(startX:{0}, startY{1}, vFirstMarkPosX:{2},vFirstMarkPosY:{3},vSecMarkPosX:{4}, vSecMarkPosY:{5}) --->>>",
              markInfo.RefPosX, markInfo.RefPosY, vFirstMarkPosX, vFirstMarkPosY, vSecMarkPosX, vSecMarkPosY);

            //找第二个 global Mark,Y
            if (commandResult.Succeeded)
                commandResult = FindAdjacentGlobalMark(vFirstMarkPosX, vFirstMarkPosY + yPitch, 0, 0.4, markInfo, diameter / 2, ref vSecMarkPosX, ref vSecMarkPosY); //y方向上从0.4mm到0.9mm搜一次V字Mark

            //查找第三个 global Mark,X
            if (commandResult.Succeeded)
                commandResult = FindAdjacentGlobalMark(vFirstMarkPosX + vCellWidth, vFirstMarkPosY, 0.4, 0, markInfo, diameter / 2, ref vThirdMarkPosX, ref vThirdMarkPosY);//X方向上从0.4mm到0.9mm搜一次V字Mark

            if (commandResult.Succeeded)
            {
                // The reference cell fields and the cell sizes are written only on full success;
                // on failure the ref outputs keep the caller's values and the fields are
                // unchanged.
                mRefCellX = vFirstMarkPosX;
                mRefCellY = vFirstMarkPosY;
                // The sizes are signed differences from the first mark. With the first mark at
                // (10.0, 20.0), the second at Y 25.1 and the third at X 15.3, cellSizeY is 5.1 and
                // cellSizeX is 5.3.
                cellSizeY = vSecMarkPosY - vFirstMarkPosY;
                cellSizeX = vThirdMarkPosX - vFirstMarkPosX;
            }

            // This log runs on failure too, so it then shows the unchanged inputs and fields, not
            // new measurements.
            Log.WriteIfEnabled(LogCategory.ServiceMethod, Name, "AutoDefineWaferMap,CellSizeX:{0},CellSizeY:{1},RefCellPosX:{2},RefCellPosY:{3},  ---<<<",
                cellSizeX, cellSizeY, mRefCellX, mRefCellY);
            return commandResult;
        }


        #endregion


    }

}
