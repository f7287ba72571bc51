/*
 * Drives one channel of a scope window. It filters the shared communication stream down to the
 * samples of its source and selected parameter, and plots them in three views: a rolling time
 * window, an FFT view and an optional X-Y couple view against another channel. It also keeps max,
 * min, average and standard deviation, and appends every batch to a CSV file. The filtered streams
 * are built once in the constructor and pass nothing until SubscribeDataStream sets Subscribed_,
 * calls ResetSampling to size the arrays and create the plot series, and attaches the plot and
 * record subscribers. Samples arrive in lists cut by messageService_.ObsIdle, and each non-empty
 * list is written into the shared arrays and redrawn once at its last sample. Turning
 * ChannelEnabled on runs this path; turning it off first drops the couple subscription and then
 * the data subscriptions.
 */
using MathNet.Numerics.IntegralTransforms;
using Microsoft.Win32;
using DalviRel.A.Enums;
using DalviRel.A.Helpers;
using DalviRel.I.Services.AppServices;
using DalviRel.Servo;
using MYLibrary.Bindings;
using MYLibrary.Extensions;
using MYLibrary.Functions;
using MYLibrary.Localization;
using Newtonsoft.Json;
using NLog;
using ScottPlot.Plottable;
using ScottPlot.Renderable;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Windows.Controls;
using System.Windows.Media;


namespace DalviRel.A.ViewModels
{
    public class SamplingChannelViewModel : BindableBase
    {
        private ISchedulerService schedulerService_ = null;
        private IMessageService messageService_ = null;
        private string sSourceName_ = null;
        /// <summary>
        /// Time window of the normal plot. The plot series holds these arrays, so writing into them
        /// and refreshing redraws it, while new arrays need the new series that ResetSampling
        /// creates.
        /// </summary>
        private double[] dataNormalX_ = null;
        private double[] dataNormalY_ = null;
        /// <summary>
        /// FFT output, sized ExpiredCount_ because the transform never has more inputs than the
        /// window holds samples.
        /// </summary>
        private double[] dataFFTX_ = null;
        private double[] dataFFTY_ = null;
        /// <summary>
        /// Couple window in arrival order, with X from CoupleChannel's parameter and Y from this
        /// channel's parameter.
        /// </summary>
        private double[] dataCoupleX_ = null;
        private double[] dataCoupleY_ = null;
        private double[] dataCouplePlotX_ = null; // the couple window sorted by X, as the plot takes it
        private double[] dataCouplePlotY_ = null;
        /// <summary>
        /// lstTimeStatistics_ only seeds the initial X values. lstDataStatistics_ mirrors the
        /// window's values for statistics and FFT, holding NaN where a sample was missed, so its
        /// length tracks the filled part of dataNormalY_.
        /// </summary>
        private List<double> lstTimeStatistics_ = null;
        private List<double> lstDataStatistics_ = null;
        /// <summary>
        /// Count of filled slots in the normal window; it climbs to ExpiredCount_ and then stays
        /// there while the window scrolls. iNextCoupleDataIndex_ does the same for the couple
        /// window.
        /// </summary>
        private int iNextDataIndex_ = 0;
        private int iNextCoupleDataIndex_ = 0;
        private string sRecordFile_ = null;
        private Logger logger_ = NLog.LogManager.GetLogger("SamplingChannelViewModel");

        #region Properties

        public ScopeWindowViewModel VMScope
        {
            get => _VMScope;
            set => UpdateProperty(ref _VMScope, value);
        }
        private ScopeWindowViewModel _VMScope = null;
       
        public int Channel
        {
            get => _Channel;
            set => UpdateProperty(ref _Channel, value);
        }
        private int _Channel = 0;

        private bool _ChannelCanEnabled = false;
        /// <summary>
        /// Choosing an axis writes its name, parsed as UInt16, into the current parameter's AxisId;
        /// a non-numeric name makes Convert throw. Setting null leaves both AxisId and
        /// ChannelCanEnabled unchanged.
        /// </summary>
        public AxisController CurrentAxis
        {
            get => _CurrentAxis;
            set
            {
                UpdateProperty(ref _CurrentAxis, value);
                if(value != null)
                {
                    if (CurrentPara != null)
                    {
                        CurrentPara.AxisId = Convert.ToUInt16(value.Status.AxisName);
                    }
                    ChannelCanEnabled = ((CurrentPara != null) && (RequireAxisSelection ? (CurrentAxis != null) : true));
                }
            } 
        }
        private AxisController _CurrentAxis = null;
        public bool RequireAxisSelection
        {
            get => _RequireAxisSelection;
            set => UpdateProperty(ref _RequireAxisSelection, value);
        }
        private bool _RequireAxisSelection = false;

        public bool ChannelCanEnabled
        {
            get => _ChannelCanEnabled;
            set => UpdateProperty(ref _ChannelCanEnabled, value);           
        }

        /// <summary>
        /// Cached by ResetSampling from the scope's period and time settings converted to seconds;
        /// ExpiredCount_ is the window length in samples.
        /// </summary>
        private double SamplingPeriodInS_;
        private double SamplingTimeInS_;
        private int ExpiredCount_;
        private double SampleRate_;

        private bool _ChannelEnabled = false;     
        public bool ChannelEnabled
        {
            get => _ChannelEnabled;
            set
            {
                // Visibility follows enablement: a disabled channel's series are hidden but stay
                // on the plots.
                UpdateProperty(ref _ChannelEnabled, value);
                ChannelVis = value;
                if (value)
                {                   
                    SubscribeDataStream();
                }
                else
                {
                    // The couple subscription is dropped first, since UnsubscribeDataStream does
                    // not touch disCouple_.
                    CoupleEnabled = false;
                    UnsubscribeDataStream();
                }
            }
        }
        /// <summary>
        /// Sizes every window from the scope settings and recreates the three plot series. It
        /// dereferences CurrentPara, so a parameter must be chosen first. Example: a sampling time
        /// of 2 s and a period of 1 ms give ExpiredCount_ = 2000 and SampleRate_ = 1000 Hz.
        /// </summary>
        public void ResetSampling()
        {
            iNextDataIndex_ = 0;
            iNextCoupleDataIndex_ = 0;
            lstTimeStatistics_.Clear();
            lstDataStatistics_.Clear();

            SamplingPeriodInS_ = VMScope.GetTimeInS(VMScope.SamplingPeriodUnit.Value, VMScope.SamplingPeriod);
            SamplingTimeInS_ = VMScope.GetTimeInS(VMScope.SamplingTimeUnit.Value, VMScope.SamplingTime);
            // Cap of 100,000,000 samples. Convert.ToInt32 rounds to the nearest integer (2.5 gives
            // 2). It throws OverflowException beyond int range, on NaN or on infinity, as a zero
            // period yields, and the catch then uses the cap as well.
            int iMaxDataCount = 100000000;
            try
            {
                ExpiredCount_ = Convert.ToInt32(SamplingTimeInS_ / SamplingPeriodInS_);
                if (ExpiredCount_ > iMaxDataCount)
                {
                    ExpiredCount_ = iMaxDataCount;
                }
            }
            catch (Exception)
            {
                ExpiredCount_ = iMaxDataCount;
                logger_.Warn($"{Multilingual.GetTranslation("Expired Count set to ")}{iMaxDataCount}");
            }
            SampleRate_ = 1 / SamplingPeriodInS_;
            // A new timestamped name is chosen on every reset, so each subscription records to its
            // own CSV under ScopeData next to the executable.
            sRecordFile_ = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"ScopeData\\{Channel}##{VMScope.SamplingPeriodUnit}##{CurrentPara.Info}##{DateTime.Now.ToString("yyyyMMddHHmmss")}.csv");

            // Initial X values are the sample index times SamplingPeriod in its own unit, not
            // seconds; AddOnePoint overwrites them with sample ids as data arrives.
            for (int l = 0; l < ExpiredCount_; l++)
            {
                lstTimeStatistics_.Add(VMScope.SamplingPeriod * l);
            }
            dataNormalX_ = lstTimeStatistics_.ToArray();
            dataNormalY_ = new double[ExpiredCount_];

            // The old series is removed before its replacement is added, so repeated resets do not
            // stack plottables.
            if (Series != null)
            {
                VMScope.PlotNormal.Plot.Remove(Series);
            }
            // A null color lets ScottPlot take the next color from its palette.
            Series = VMScope.PlotNormal.Plot.AddSignalXY(dataNormalX_, dataNormalY_, CurrentColor == null ? null : CurrentColor.Color, CurrentPara.Info);
            Series.IsVisible = ChannelVis;

            dataFFTX_ = new double[ExpiredCount_];
            dataFFTY_ = new double[ExpiredCount_];
            if (FFTSeries != null)
            {
                VMScope.PlotFFT.Plot.Remove(FFTSeries);
            }
            FFTSeries = VMScope.PlotFFT.Plot.AddSignalXY(dataFFTX_, dataFFTY_, CurrentColor == null ? null : CurrentColor.Color, CurrentPara.Info);
            FFTSeries.IsVisible = ChannelVis;

            dataCoupleX_ = new double[ExpiredCount_];
            dataCoupleY_ = new double[ExpiredCount_];
            dataCouplePlotX_ = new double[ExpiredCount_];
            dataCouplePlotY_ = new double[ExpiredCount_];
            if (CoupleSeries != null)
            {
                VMScope.PlotCouple.Plot.Remove(CoupleSeries);
            }
            // The couple series draws the sorted copies rather than dataCoupleX_ and dataCoupleY_,
            // because AddCoupleData reorders the plot arrays on every batch.
            CoupleSeries = VMScope.PlotCouple.Plot.AddSignalXY(dataCouplePlotX_, dataCouplePlotY_, CurrentColor == null ? null : CurrentColor.Color, CurrentPara.Info);

            SignalPlotXY[] arraySeries = { Series, FFTSeries, CoupleSeries };
            // MaxRenderIndex 0 shows only the first element until AddOnePoint or AddCoupleData
            // move it forward.
            foreach (SignalPlotXY item in arraySeries)
            {
                item.MaxRenderIndex = 0;
            }

            CoupleSeries.IsVisible = ChannelVis;
        }
        #endregion


        private CompositeDisposable disposables = new CompositeDisposable();// for plot
        /// <summary>
        /// Every data subscription is also added here through DisposeWith.
        /// </summary>
        private CompositeDisposable disposableConnections = new CompositeDisposable();

        /// <summary>
        /// Read by the Where filters on the communication thread; while false, every incoming
        /// message is dropped even though the pipelines exist.
        /// </summary>
        private bool Subscribed_ = false;
        /// <summary>
        /// Items are (id, source name, parameter Info, operation, value); the couple stream pairs
        /// such items as (couple channel item, this channel item).
        /// </summary>
        private IObservable<IList<System.Tuple<UInt64,string,string,string,object>>> obsPoint_ = null;
        private IObservable<IList<Tuple<Tuple<UInt64, string, string,string,object>, Tuple<UInt64, string, string,string,object>>>> obsCouple_ = null;
        private IDisposable disPoint_ = null;
        private IDisposable disRecord_ = null;
        private IDisposable disCouple_ = null;

        public SamplingChannelViewModel(ScopeWindowViewModel scopeWindowViewModel, ISchedulerService schedulerService, IMessageService messageService, int iChannel, string sSourceName)
        {
            VMScope = scopeWindowViewModel;
            schedulerService_ = schedulerService;
            messageService_ = messageService;
            Channel = iChannel;
            sSourceName_ = sSourceName;

            AvailableParas = SharedFunctions.JsonClone(VMScope.AvailableParasLoaded);

            AvailableColors = new ObservableCollection<ColorHelper>();
            // Offers every public static color of System.Windows.Media.Colors under its property
            // name.
            foreach (PropertyInfo propertyInfo in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                Color color = (Color)propertyInfo.GetValue(null);
                AvailableColors.Add(new ColorHelper(propertyInfo.Name, color));
            }
            iNextDataIndex_ = 0;
            iNextCoupleDataIndex_ = 0;
            lstTimeStatistics_ = new List<double>();
            lstDataStatistics_ = new List<double>();

            CurrentColor = null;

            var sampleAdviseInterval = TimeSpan.FromSeconds(0.05);
            // A message passes only if the channel is subscribed, the message comes from this
            // channel's source and carries the current parameter's Info, and it is either a plain
            // sample (empty operation) or a MISSEDDATA marker. CurrentPara is read per message, so
            // switching parameters switches the stream without rebuilding it.
            var obsAdviseData = messageService_.Communication.ObserveOn(schedulerService_.NewThread)
                .Where(data =>
                {
                    var (id, sourceName, strODPara, sOp, objData) = data;
                    if (Subscribed_ && (sSourceName_ == sourceName))
                    {
                        if (CurrentPara != null && strODPara == CurrentPara.Info)
                        {                            
                            if (string.IsNullOrEmpty(sOp) || sOp == EnumCommunicationOperation.MISSEDDATA.ToString())
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                });

            // Buffer releases the accepted messages as a list each time ObsIdle emits, and empty
            // lists can occur. Publish().RefCount() lets the plot and record subscribers share one
            // buffered sequence, which connects on the first subscription and disconnects when
            // both are disposed.
            obsPoint_ = obsAdviseData.Buffer(messageService_.ObsIdle).Publish().RefCount();


            #region 耦合
            // Same acceptance rules, but matched against CoupleChannel's parameter and only while
            // coupling is on and the couple channel is enabled; CoupleChannel must be set whenever
            // CoupleEnabled is true.
            var obsCouple = messageService_.Communication.ObserveOn(schedulerService_.NewThread)
                .Where(data =>
                {
                    if (CoupleEnabled && CoupleChannel.ChannelEnabled)
                    {
                        var (id, sourceName, strODPara, sOp, objData) = data;
                        if (Subscribed_ && (sSourceName_ == sourceName))
                        {
                            if (CurrentPara != null && strODPara == CoupleChannel.CurrentPara.Info)
                            {
                                if (string.IsNullOrEmpty(sOp) || sOp == EnumCommunicationOperation.MISSEDDATA.ToString())
                                {
                                    return true;
                                }
                            }
                        }
                    }                   
                    return false;
                });
            // Zip pairs the n-th couple sample with the n-th sample of this channel and queues
            // whichever side runs ahead, so X and Y are matched by order of arrival, not by id.
            obsCouple_ = obsCouple.Zip(obsAdviseData, (couple, cur) => Tuple.Create(couple, cur)).Buffer(messageService_.ObsIdle).Publish().RefCount();
            #endregion
        }
        public void SubscribeDataStream()
        {
            // Guarded so a second enable does not reset the window.
            if (Subscribed_)
            {
                return;
            }
            Subscribed_ = true;

            // ResetSampling runs before the subscribers attach, so the arrays and series exist
            // before the first batch; it also sets sRecordFile_, which is used just below.
            ResetSampling();

            VMScope.AssignAxis();

            disPoint_ = obsPoint_
                .Subscribe(data =>
                {
                    AddMultiPoints(data.ToArray());
                })
                .DisposeWith(disposableConnections);
            Directory.CreateDirectory(Path.GetDirectoryName(sRecordFile_));
            // Files larger than 20 MiB (20,971,520 bytes) are rotated after the append.
            int iMaxFileSize = 20 * 1024 * 1024;
            // ObserveOn a new thread keeps file writes off the thread that feeds the plot.
            disRecord_ = obsPoint_.ObserveOn(schedulerService_.NewThread).Subscribe(data =>
            {
                if (data.Count == 0) return;

                //获取采样的数据需要优先保证，因此使用什么后台任务写的方式
                List<string> lstSave = new List<string>();
                foreach (var (id, sourceName, strODPointer, sOp, objData) in data)
                {                    
                    // One CSV row per message: the id, the operation (empty for a normal sample)
                    // and the value as its ToString text.
                    lstSave.Add($"{id},{sOp},{objData}");
                }
                File.AppendAllLines(sRecordFile_, lstSave);

                FileInfo file = new FileInfo(sRecordFile_);
                if (file.Length > iMaxFileSize)
                {
                    // The full file is renamed with ##bak## and a timestamp before .csv, and the
                    // next AppendAllLines starts a fresh file under the original name. Replace
                    // strips every ".csv" in the path, not only the extension.
                    File.Move(sRecordFile_, sRecordFile_.Replace(".csv", "") + "##bak##" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".csv");
                }
            }).DisposeWith(disposableConnections);
        }

        private void SubscribeCoupleStream()
        {
            // Reached only from the CoupleEnabled setter.
            disCouple_ = obsCouple_
                .Subscribe(data =>
                {
                    AddCoupleData(data.ToArray());
                })
                .DisposeWith(disposableConnections);
        }
      

        /// <summary>
        /// Writes one sample into the rolling window and, when bUpdatePlot is set, recomputes the
        /// FFT, the axes and the statistics. A missed sample is drawn as a copy of the previous
        /// value (0 at the start) but counted as NaN, so statistics and FFT skip it.
        /// </summary>
        private void AddOnePoint(ulong now, object oData, bool bUpdatePlot, bool bMissedData)
        {

            double dData = double.NaN;
            if (bMissedData)
            {
                //数据传输超时，以前一个点的数据绘图，避免波形正中为0.
                if (iNextDataIndex_ == 0)
                    dData = 0;
                else
                    dData = dataNormalY_[(iNextDataIndex_ - 1)];
                lstDataStatistics_.Add(double.NaN);
            }
            else
            {
                // oData is unboxed to the exact type named by CurrentPara.DataType, and a boxed
                // value of another type throws InvalidCastException. A type not listed leaves
                // dData NaN, which goes into the statistics and is plotted as 0.
                switch (CurrentPara.DataType)
                {
                    case TraceDataType.UINT08:
                        dData = (System.Byte)oData;
                        break;
                    case TraceDataType.INT08:
                        throw new Exception($"Unsupported data type! {CurrentPara.DataType}");
                    case TraceDataType.UINT16:
                        dData = (System.UInt16)oData;
                        break;
                    case TraceDataType.INT16:
                        dData = (System.Int16)oData;
                        break;
                    case TraceDataType.UINT32:
                        dData = (System.UInt32)oData;
                        break;
                    case TraceDataType.INT32:
                        dData = (System.Int32)oData;
                        break;
                    case TraceDataType.UINT64:
                        dData = (System.UInt64)oData;
                        break;
                    case TraceDataType.INT64:
                        dData = (System.Int64)oData;
                        break;
                    case TraceDataType.FLOAT32:
                        dData = (System.Single)oData;
                        break;
                    case TraceDataType.FLOAT64:
                        dData = (System.Double)oData;
                        break;
                }
                lstDataStatistics_.Add(dData);
            }
            if (Double.IsNaN(dData))
            {
                dData = 0;
            }

            // Once the window is full, every slot moves left by one, the newest sample fills the
            // last slot (iNextDataIndex_ - 1 equals ExpiredCount_ - 1 here), and the oldest
            // statistic is dropped. Example: with ExpiredCount_ 3 and Y [a,b,c], a new value d
            // gives [b,c,d].
            if (iNextDataIndex_ >= ExpiredCount_)
            {
                Array.Copy(dataNormalX_, 1, dataNormalX_, 0, (ExpiredCount_ - 1));
                Array.Copy(dataNormalY_, 1, dataNormalY_, 0, (ExpiredCount_ - 1));
                dataNormalX_[iNextDataIndex_ - 1] = now;
                dataNormalY_[iNextDataIndex_ - 1] = dData;
                lstDataStatistics_.RemoveAt(0);
            }
            else
            {
                dataNormalX_[iNextDataIndex_] = now;
                dataNormalY_[iNextDataIndex_] = dData;
                // MaxRenderIndex is the last index drawn: 0 after the first point, ExpiredCount_ -
                // 1 once the window fills.
                Series.MaxRenderIndex = iNextDataIndex_;
                iNextDataIndex_++;
            }

            #region 刷新波形
            if (bUpdatePlot)
            {
                #region 转换为频率和幅值
                if (FFTEnabled)
                {
                    // Only received values enter the FFT, so its length is the filled window minus
                    // missed samples and never exceeds dataFFTX_.
                    Complex[] fftdata = lstDataStatistics_.Where(d => !Double.IsNaN(d)).Select(d => new System.Numerics.Complex(d, 0)).ToArray();
                    Fourier.Forward(fftdata, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
                    var values = fftdata.Select(d => d.Magnitude).ToArray();
                    // FrequencyScale returns frequencies in transform order, not ascending.
                    // Sorting them together with the magnitudes puts X in ascending order from the
                    // most negative frequency, as the X-Y signal plot needs.
                    var freqs = Fourier.FrequencyScale(values.Length, SampleRate_);
                    int iFFTSignalIndex = fftdata.Length;

                    Array.Sort(freqs, values);
                    Array.Copy(freqs, 0, dataFFTX_, 0, iFFTSignalIndex);
                    Array.Copy(values, 0, dataFFTY_, 0, iFFTSignalIndex);
                    FFTSeries.MaxRenderIndex = iFFTSignalIndex - 1;
                }

                #endregion

                VMScope.PlotNormal.Plot.AxisAuto();
                VMScope.PlotNormal.Refresh();
                VMScope.PlotFFT.Plot.AxisAuto();
                VMScope.PlotFFT.Refresh();

                var lstReceivedData = lstDataStatistics_.Where(d => !Double.IsNaN(d)).DefaultIfEmpty(double.NaN).ToList(); // a missed sample has no value
                // DefaultIfEmpty(NaN) keeps Max, Min and Average from throwing when the window
                // holds only missed samples; they then report NaN.
                Maximum = lstReceivedData.Max();
                Minimum = lstReceivedData.Min();
                Average = lstReceivedData.Average();
                Stdev = lstReceivedData.StandardDeviation();
            }
            #endregion
        }

        /// <summary>
        /// Receives the array built from one buffered list. Only its last item triggers the redraw,
        /// so a batch of 50 samples redraws once and an empty batch does nothing.
        /// </summary>
        private void AddMultiPoints(object oDataArray)
        {
            lock (this)
            {//棘手的闪烁点是防止读取的数据被异步任务改变，使用锁 防止重入也没有用，只能规避Receiv数据异步处理将数据改变所有上锁  
                var oArray = ((System.Tuple<UInt64, string, string,string, object>[])oDataArray);
                int iCount = oArray.Length;
                for (int i = 0; i < iCount; i++)
                {
                    var (id, sourceName, strODPointer, sOp, objData) = oArray[i];
                    AddOnePoint(id, objData, i == iCount - 1, sOp == EnumCommunicationOperation.MISSEDDATA.ToString());
                }
            }
        }

        /// <summary>
        /// Appends paired samples to the couple window and then rebuilds the sorted plot copy once
        /// for the whole batch. A NaN value repeats the previous window entry, or 0 when the window
        /// is empty.
        /// </summary>
        private void AddCoupleData(Tuple<Tuple<ulong, string, string,string,object>, Tuple<ulong, string, string, string, object>>[] tuples)
        {
            int iCount = tuples.Length;
            if (iCount == 0) return;

            double dXData = double.NaN;
            double dYData = double.NaN;
            for (int i = 0; i < iCount; i++)
            {
                var (CoupleData, currentData) = tuples[i];
                var (id, sourceName, strODPara, sOp, objData) = CoupleData;
                var (idCur, sourceNameCur, strODParaCur, sOpCur, objDataCur) = currentData;

                dXData = Convert.ToDouble(objData);
                dYData = Convert.ToDouble(objDataCur);

                // Full window: the NaN fallback reads the newest entry before the shift, then all
                // entries move left and the new pair fills the last slot.
                if (iNextCoupleDataIndex_ >= ExpiredCount_)
                {
                    dXData = double.IsNaN(dXData)?dataCoupleX_[iNextCoupleDataIndex_ - 1]: dXData;
                    dYData = double.IsNaN(dYData) ? dataCoupleY_[iNextCoupleDataIndex_ - 1] : dYData;
                    Array.Copy(dataCoupleX_, 1, dataCoupleX_, 0, (ExpiredCount_ - 1));
                    Array.Copy(dataCoupleY_, 1, dataCoupleY_, 0, (ExpiredCount_ - 1));
                    dataCoupleX_[iNextCoupleDataIndex_ - 1] = dXData;
                    dataCoupleY_[iNextCoupleDataIndex_ - 1] = dYData;
                }
                else
                {
                    dataCoupleX_[iNextCoupleDataIndex_] = double.IsNaN(dXData)? (iNextCoupleDataIndex_ > 0?dataCoupleX_[iNextCoupleDataIndex_ - 1]:0):dXData;
                    dataCoupleY_[iNextCoupleDataIndex_] = double.IsNaN(dYData) ? (iNextCoupleDataIndex_ > 0 ? dataCoupleY_[iNextCoupleDataIndex_ - 1] : 0) : dYData;
                    CoupleSeries.MaxRenderIndex = iNextCoupleDataIndex_;
                    iNextCoupleDataIndex_++;
                }
            }

            // the window keeps its samples in arrival order, so that the shift drops the oldest
            Array.Copy(dataCoupleX_, dataCouplePlotX_, iNextCoupleDataIndex_);
            Array.Copy(dataCoupleY_, dataCouplePlotY_, iNextCoupleDataIndex_);
            // Example: a window X [3,1,2] with Y [a,b,c] is drawn as X [1,2,3] with Y [b,c,a].
            Array.Sort(dataCouplePlotX_, dataCouplePlotY_, 0, iNextCoupleDataIndex_);
            VMScope.PlotCouple.Plot.AxisAuto();
            VMScope.PlotCouple.Refresh(); 
        }

        /// <summary>
        /// Disposes the plot and record subscribers; with both gone, RefCount disconnects the
        /// shared buffered stream. The couple subscription is left as it is.
        /// </summary>
        public void UnsubscribeDataStream()
        {
            if (!Subscribed_)
            {
                return;
            }
            Subscribed_ = false;

            if (disPoint_ != null)
            {
                disPoint_.Dispose();
                disPoint_ = null;
            }

            if (disRecord_ != null)
            {
                disRecord_.Dispose();
                disRecord_ = null;
            }
        }

        public bool ChannelVis
        {
            get => _ChannelVis;
            set
            {
                UpdateProperty(ref _ChannelVis, value);             
                // The three series are created together in ResetSampling, so testing Series covers
                // all three; only the normal plot is refreshed here.
                if (Series != null)
                {
                    Series.IsVisible = value;
                    FFTSeries.IsVisible = value;
                    CoupleSeries.IsVisible= value;
                    VMScope.PlotNormal.Refresh();
                }
            } 
        }
        private bool _ChannelVis;

        public bool FFTEnabled
        {
            get => _FFTEnabled;
            set => UpdateProperty(ref _FFTEnabled, value);
        }
        private bool _FFTEnabled = false;   

        public ObservableCollection<ControllerTraceParaDef> AvailableParas
        {
            get => _AvailableParas;
            set => UpdateProperty(ref _AvailableParas, value);
        }
        private ObservableCollection<ControllerTraceParaDef> _AvailableParas = null;
        public ObservableCollection<ColorHelper> AvailableColors
        {
            get => _AvailableColors;
            set => UpdateProperty(ref _AvailableColors, value);
        }
        private ObservableCollection<ColorHelper> _AvailableColors = null;
        public ColorHelper CurrentColor
        {
            get => _CurrentColor;
            set
            {
                UpdateProperty(ref _CurrentColor, value);
                // Only the normal series is recolored; the FFT and couple series keep the color
                // from the last ResetSampling.
                if (value != null && Series != null)
                {
                    Series.Color = value.Color;
                }
            }
        }
        private ColorHelper _CurrentColor = null;
        /// <summary>
        /// Releases the previous parameter's Used flag and claims the new one, copies the selected
        /// axis into AxisId, and requires an axis for DriverDefinedTrace parameters.
        /// ChannelCanEnabled becomes true when a parameter is set and, if an axis is required, one
        /// is chosen; a driver-defined trace with no axis gives false.
        /// </summary>
        public ControllerTraceParaDef CurrentPara
        {
            get => _CurrentPara;
            set
            {
                if(_CurrentPara != null)
                {
                    _CurrentPara.Used = false;
                }
                UpdateProperty(ref _CurrentPara, value);
                if (value != null)
                {
                    value.Used = true;
                    if(CurrentAxis != null)
                    {
                        CurrentPara.AxisId = Convert.ToUInt16(CurrentAxis.Status.AxisName);
                    }                   
                    if(CurrentPara.ParaType == TraceParaType.DriverDefinedTrace)
                    {
                        RequireAxisSelection = true;
                    }
                    else
                    {
                        RequireAxisSelection = false;
                    }
                }
                ChannelCanEnabled = ((value != null) && (RequireAxisSelection ? (CurrentAxis != null) : true));
            }
        }
        private ControllerTraceParaDef _CurrentPara = null;
        public SamplingChannelViewModel CoupleChannel
        {
            get => _CoupleChannel;
            set => UpdateProperty(ref _CoupleChannel, value);
        }
        private SamplingChannelViewModel _CoupleChannel = null;
        /// <summary>
        /// Subscribes before storing the flag, and the couple filter reads CoupleEnabled, so
        /// messages are dropped until the flag is stored.
        /// </summary>
        public bool CoupleEnabled
        {
            get => _CoupleEnabled;
            set
            {
                if (value)
                {
                    SubscribeCoupleStream();
                }
                else
                {
                    if(disCouple_ != null)
                    {
                        disCouple_.Dispose();
                        disCouple_ = null;
                    }
                }
                UpdateProperty(ref _CoupleEnabled, value);
            }
        }
        private bool _CoupleEnabled = false;
        #region Result
        /// <summary>
        /// Created by ResetSampling and replaced on every reset; null until the first subscription.
        /// </summary>
        public SignalPlotXY Series = null;
        public SignalPlotXY FFTSeries = null;
        public SignalPlotXY CoupleSeries = null;        
        /// <summary>
        /// Statistics over the received samples of the current window, updated at the last sample
        /// of each batch.
        /// </summary>
        public double Maximum
        {
            get => _Maximum;
            set => UpdateProperty(ref _Maximum, value);
        }
        public double Minimum
        {
            get => _Minimum;
            set => UpdateProperty(ref _Minimum, value);
        }
        public double Average
        {
            get => _Average;
            set => UpdateProperty(ref _Average, value);
        }
        public double Stdev
        {
            get => _Stdev;
            set => UpdateProperty(ref _Stdev, value);
        }     

        private double _Maximum = 0.0;
        private double _Minimum = 0.0;
        private double _Average = 0.0;
        private double _Stdev = 0.0;
        #endregion
    }
}
