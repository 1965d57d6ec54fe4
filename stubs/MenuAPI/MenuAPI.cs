// Small working replacement for MenuAPI, the outside menu library for FiveM: menus keep their
// items in order and print to the console; MenuController, a client script, reads the frontend
// controls through the CitizenFX stand-in while a menu is open.
using System.Collections.Generic;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.Native;

namespace MenuAPI
{
    public class MenuItem
    {
        public MenuItem(string text, string description)
        {
            Text = text;
            Description = description;
        }

        public string Text { get; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class Menu
    {
        public delegate void ItemSelectEvent(Menu menu, MenuItem menuItem, int itemIndex);
        public event ItemSelectEvent OnItemSelect;

        readonly string title, subtitle;
        readonly List<MenuItem> items = new List<MenuItem>();
        int current;

        public Menu(string name, string subtitle)
        {
            title = name;
            this.subtitle = subtitle;
        }

        public void ClearMenuItems()
        {
            items.Clear();
            current = 0;
        }

        public void AddMenuItem(MenuItem item) => items.Add(item);

        public void OpenMenu()
        {
            MenuController.OpenedMenu = this;
            Debug.WriteLine($"[{title}] {subtitle}");
            for (int i = 0; i < items.Count; i++) Debug.WriteLine((i == current ? "> " : "  ") + items[i].Text);
        }

        public void CloseMenu()
        {
            if (MenuController.OpenedMenu == this) MenuController.OpenedMenu = null;
        }

        internal void Move(int step)
        {
            if (items.Count == 0) return;
            current = (current + step + items.Count) % items.Count;
            Debug.WriteLine("> " + items[current].Text);
        }

        internal void Select()
        {
            if (items.Count > 0 && items[current].Enabled) OnItemSelect?.Invoke(this, items[current], current);
        }
    }

    public class MenuController : BaseScript
    {
        public enum MenuAlignmentOption { Left, Right }

        /// <summary>
        /// MenuToggleKey, EnableMenuToggleKeyOnController and MenuAlignment are only stored in this
        /// stub and nothing reads them, unlike MenuAPI, which uses them to open its main menu by
        /// key and to place menus on screen; here a menu opens only through OpenMenu.
        /// </summary>
        public static Control MenuToggleKey { get; set; }
        public static bool EnableMenuToggleKeyOnController { get; set; }
        public static MenuAlignmentOption MenuAlignment { get; set; }
        internal static Menu OpenedMenu;
        static readonly List<Menu> menus = new List<Menu>();

        public MenuController()
        {
            OpenedMenu = null;
            menus.Clear();
            Tick += ProcessControls;
        }

        public static void AddMenu(Menu menu) => menus.Add(menu);

        Task ProcessControls()
        {
            var menu = OpenedMenu;
            if (menu != null && menus.Contains(menu))
            {
                if (API.IsControlJustPressed(0, 172)) menu.Move(-1);
                else if (API.IsControlJustPressed(0, 173)) menu.Move(1);
                else if (API.IsControlJustPressed(0, 201)) menu.Select();
                else if (API.IsControlJustPressed(0, 177)) menu.CloseMenu();
            }
            return Task.CompletedTask;
        }
    }
}
