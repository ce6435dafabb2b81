/*
 * Holds the clock state LessonPage's question logic shares: a time value, a System.Timers.Timer
 * that drives the display, and a Stopwatch measuring the time between ticks.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NetExamClient.Settings;
using SharedNetExam.WCF;
using Timer = System.Timers.Timer;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Windows.Data;
using System.Windows.Media;
using Forward.NetExam.Common;
using Forward.Toolkit;
using NetExamClient.Service;
using NLog;
using SharedNetExam;
using SW = System.Windows;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using WP = System.Windows.Point;
using NetExamClient.Managers;
using Forward.Toolkit.WPF.Extensions;
using System.Windows.Threading;
using Forward.Toolkit.Controls;

namespace NetExamClient
{
    public partial class LessonPage : UserControl
    {
        #region Private Members

        /// <summary>
        /// Remaining time when the session is limited, else time used so far; set by LoadQuestions,
        /// moved each tick by the stopwatch reading and resynced from the server.
        /// </summary>
        private TimeSpan _timeOut;
        private Timer _timer;
        private Stopwatch _watch;
        #endregion

    }
}
