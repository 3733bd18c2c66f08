using System;
using System.Collections.Generic;

namespace EvraBex
{
    partial class MainForm
    {
        // ---------- Очистка ОЗУ ----------
        bool ramBusy;                  // идёт очистка
        Ram.Result ramLast;            // итог последней очистки (null — ещё не чистили)
        DateTime ramLastAt;
        int ramPrevPid;                // pid игры на прошлом тике автоочистки

        // ---------- DNS Optimizer ----------
        bool dnsBusy;                  // идёт замер
        List<DnsServer> dnsList;       // последний замер (null — ещё не мерили)
        DateTime dnsAt;
        string dnsCurText;             // текущие серверы, перечитываются раз в 5 с (dnsCurAt)
        bool dnsDhcp;

        // ---------- Замер кадров ----------
        FpsRun fpsA, fpsB;
        bool fpsBusy;
        volatile bool fpsCancel;       // читается потоком замера
        string fpsError;

        void ShowFpsHelp()
        {
            var d = new Dialog { Title = "Замер кадров", Text =
                "PresentMon записывает время каждого кадра, который игра выводит на экран. Прогон A — до изменений, " +
                "прогон B — после: та же сцена, те же настройки и та же длительность.\n\n" +
                "Средний FPS — сколько кадров в секунду в среднем.\n" +
                "p95 времени кадра — 95 % кадров выводятся не дольше этого; чем меньше, тем ровнее.\n" +
                "1% low — FPS на самых медленных кадрах, заметные подтормаживания.\n\n" +
                "Разница меньше порога (2 FPS или 3 %, для p95 — 0,5 мс или 5 %) показывается как «без заметной разницы». " +
                "Все прогоны сохраняются в fps.tsv.\n\nНужны PresentMon.exe (в папке tools рядом с EvraBex или путь в настройках) и права администратора " +
                "или группа «Пользователи журналов производительности»." };
            d.Buttons.Add(Tuple.Create("Понятно", 1, (Action)CloseModal));
            ShowModal(d);
        }
    }
}
