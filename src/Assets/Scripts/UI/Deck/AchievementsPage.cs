/*
 * Builds the achievements deck page. Refresh clears it and redraws it whenever the player state
 * changes while it is visible. The titles card lists every unlocked title with a wear or take-off
 * button, and each button sends SetActiveTitle. The server's SetActiveTitleResult reason is passed
 * to the base page's Answered, and AnswerInto places that answer at the top of the page. Each
 * achievement shows its stage badge, a progress bar toward the next stage and the rewards of every
 * stage.
 */
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// Achievements and the titles they unlock: the titles held, the one worn set or taken off
    /// (<c>SetActiveTitle</c>, answered by a <c>SetActiveTitleResult</c> shown above), then each achievement with
    /// its progress toward the next stage and what each stage pays. Hidden achievements show once earned.
    /// </summary>
    public class AchievementsPage : DeckPage
    {
        public override string Id => "achievements";
        public override string Icon => "award";
        public override string Hotkey => "Y";

        public AchievementsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            // The title result is handled even while the page is hidden.
            session.MessageReceived += msg =>
            {
                if (msg.PayloadCase != ServerMessage.PayloadOneofCase.SetActiveTitleResult) return;
                Answered(msg.SetActiveTitleResult.Reason);
            };
            // A hidden page is not rebuilt; Refresh draws it fresh when it is shown.
            session.PlayerStateChanged += () => { if (Visible) Refresh(); };
        }

        /// <summary>
        /// A title with no translation shows its raw id.
        /// </summary>
        static string TitleName(string id) => I18n.Has("titles." + id) ? I18n.Def("titles", id) : id;

        /// <summary>
        /// An empty id takes the worn title off.
        /// </summary>
        void SetTitle(string id) => Session.Send(new ClientMessage { SetActiveTitle = new SetActiveTitle { TitleId = id } });

        public override void Refresh()
        {
            Root.Clear();
            PlayerState player = Session.Player;
            Catalogue catalogue = Session.Catalogue;
            // Without player or catalogue the page stays empty after Clear.
            if (player == null || catalogue == null) return;
            Header(I18n.T("ui.page.achievements"), Root);
            AnswerInto(Root);
            var body = Ui.In(K.Scroll("grow"), Root).contentContainer;

            Ui.In(K.Section(I18n.T("ui.titles.title"), true), body);
            var worn = Ui.In(K.Card("mb-8"), body);
            Ui.In(K.KeyValue(I18n.T("ui.titles.active"), player.ActiveTitleId.Length > 0 ? TitleName(player.ActiveTitleId) : I18n.T("ui.titles.none")), worn);
            if (player.UnlockedTitleIds.Count == 0) Ui.In(K.Text(I18n.T("ui.titles.noneYet"), "c-muted", "t-12", "wrap", "mt-8"), worn);
            foreach (string id in player.UnlockedTitleIds)
            {
                string title = id;
                bool on = title == player.ActiveTitleId;
                var row = Ui.In(K.Row("mt-8"), worn);
                Ui.In(K.Text("«" + TitleName(title) + "»", "t-14", "t-medium", "grow"), row);
                // The button toggles: on the worn title it sends "" to remove it, on any other it
                // wears that title.
                Ui.In(K.Button(I18n.T(on ? "ui.titles.takeOff" : "ui.titles.wear"), () => SetTitle(on ? "" : title),
                    on ? K.Tone.Ghost : K.Tone.Secondary, K.Size.S), row);
            }

            Ui.In(K.Section(I18n.T("ui.page.achievements")), body);
            foreach (AchievementInfo info in catalogue.Achievements)
            {
                AchievementProgressInfo progress = null;
                // Progress is found by a linear scan; if an id appeared twice, the last entry
                // would win.
                foreach (AchievementProgressInfo p in player.AchievementProgress)
                    if (p.AchievementId == info.Id) progress = p;
                long count = progress?.Count ?? 0;
                int done = progress?.StagesCompleted ?? 0;
                // A hidden achievement stays out of the list until its first stage is done.
                if (info.HiddenUntilEarned && done == 0) continue;
                bool complete = done >= info.Stages.Count;
                var card = Ui.In(K.Card("mb-8"), body);
                var head = Ui.In(K.Row(), card);
                Ui.In(K.Icon(TalentTreeView.IconName(info.Icon), 18f, complete ? Theme.Success : Theme.TextSecondary).Cls("mr-8"), head);
                Ui.In(K.Text(I18n.Def("achievements", info.NameKey), "t-16", "t-medium", "grow", "wrap"), head);
                Ui.In(complete ? K.Badge(I18n.T("ui.goals.done"), K.BadgeTone.Success)
                    : K.Badge(I18n.T("ui.achievements.stage", ("done", done), ("total", info.Stages.Count)), K.BadgeTone.Neutral), head);
                // The goal is the count of the next stage, or of the last stage once all are done,
                // or 0 when there are no stages. With stages 10, 50 and 100, done = 1 and count =
                // 30, the goal is 50 and the bar shows 30 / 50, that is 0.6.
                long goal = info.Stages.Count == 0 ? 0 : complete ? info.Stages[info.Stages.Count - 1].Count : info.Stages[done].Count;
                string text = I18n.Def("achievements", info.DescriptionKey);
                // The description is drawn only when I18n.Def returns something other than the key
                // itself; {count} becomes the current goal.
                if (text != info.DescriptionKey) Ui.In(K.Text(text.Replace("{count}", I18n.Number(goal)), "c-2", "wrap", "mt-4"), card);
                if (goal > 0)
                {
                    // The count is clamped to the goal, so a finished achievement with 120 against
                    // a final stage of 100 shows 100 / 100 and a full bar. Goal 0 skips the bar
                    // and avoids dividing by zero.
                    var bar = Ui.In(new KBar(I18n.Number(System.Math.Min(count, goal)) + " / " + I18n.Number(goal), KBar.Tone.Accent, false, 's'), card);
                    bar.Set((float)System.Math.Min(count, goal) / goal);
                }
                for (int i = 0; i < info.Stages.Count; i++)
                {
                    AchievementStageInfo stage = info.Stages[i];
                    var line = Ui.In(K.Row("mt-4"), card);
                    // Stages with an index below the number completed are checked; the rest show
                    // an empty circle.
                    Ui.In(K.Icon(i < done ? "check" : "circle", 12f, i < done ? Theme.Success : Theme.TextMuted).Cls("mr-8"), line);
                    Ui.In(K.Text(I18n.Number(stage.Count), "c-2", "t-12", "grow"), line);
                    if (stage.RewardMoney > 0) Ui.In(K.Price(stage.RewardMoney).Cls("ml-8"), line);
                    if (stage.RewardPremium > 0) Ui.In(K.Price(stage.RewardPremium, Currency.Premium).Cls("ml-8"), line);
                    if (stage.RewardXp > 0) Ui.In(K.Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(stage.RewardXp))), "c-2", "t-12", "ml-8"), line);
                    if (stage.RewardTitleId.Length > 0) Ui.In(K.Text("«" + TitleName(stage.RewardTitleId) + "»", "c-accent", "t-12", "ml-8"), line);
                }
            }
        }
    }
}
