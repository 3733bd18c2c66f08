using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex
{
    internal partial class MainForm : Form
    {
        // ------------------------------------------------------ бустер пинга: состояние страницы
        List<BoostApp> bApps;                 // библиотека; null до RelayInit
        BoostApp bSel;                        // главное приложение: первое включённое в рельсе
        List<BoostApp> bFound;                // найденные на ПК; null — поиск не запускался
        bool bFoundBusy, bAddMenu, bMore, bRouteMenu, bRouteBusy;
        RouteRow bActive;                     // маршрут при работе; Node == null — напрямую
        List<RouteRow> bRoutes;               // последний замер, первая строка — напрямую
        string bRouteFor, bRouteNote, bTarget, bTargetName, bMsg;
        DateTime bRouteAt, bStatsAt, bLearnAt = DateTime.MinValue;
        Relay.Stats bStats;                   // последние счётчики туннеля
        long bRx0, bTx0;                      // счётчики в момент подключения
        volatile int bPingGen;                // поколение потока пинга
        bool bLearnBusy, bLearnDirty, bWatchTried;
        Thread bNewThread;                    // поток «RelayRoutes»
        // перетаскивание плитки в слот
        string bDragApp;
        bool bDragging;
        PointF bDragFrom, bGhost;
        DateTime bGhostAt;
        // демо (bDemo): без прав, пропуска и туннеля
        int dNets;
        const double DemoDirectMs = 40;
    }
}
