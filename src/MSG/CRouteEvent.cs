/*
 * Defines a bubbling routed event named SendEvent whose arguments carry a RouteEventId and a text.
 * An element can raise this identified message, and any ancestor in the element tree can handle
 * it. TriggerRoutedEvent builds the arguments and raises the event from this element. The
 * SendEvent wrapper attaches and detaches handlers.
 */
using System.Windows;

namespace MSG
{
    /// <summary>
    /// 主体右边栏发出
    /// </summary>
    class CRouteEvent:UIElement 
    {
        /// <summary>
        /// 定义路由事件独立的属性，使其Trigger如MouseEnter一样可被响应
        /// </summary>
        public static readonly RoutedEvent MyRouteEvent = EventManager.RegisterRoutedEvent("SendEvent", RoutingStrategy.Bubble, 
                typeof(MyRouteEventHandler), typeof(CRouteEvent));
     
        /// <summary>
        /// 定义一个我们自己的事件参数类（需继承自RoutedEventArgs类）
        /// </summary>
        public class MyRouteEventArgs : RoutedEventArgs
        {
            //定义一个构造函数的形式参数（它继承自基类构造函数，这是必须的）
            public MyRouteEventArgs(RoutedEvent routedEvent, object source)
                : base(routedEvent, source)
            {
            }

            /// <summary>
            /// 以下是自定义参数（属性）
            /// </summary>
            public RouteEventId EventId
            {
                get;
                set;
            }

            public string EventInfo
            {
                get;
                set;
            }
        }

        /// <summary>
        /// 事件（隐式调用与显式调用）
        /// </summary>
        public event RoutedEventHandler SendEvent
        {
            add
            {
                AddHandler(MyRouteEvent, value);
            }
            remove
            {
                RemoveHandler(MyRouteEvent, value);
            }
        }
        /// <summary>
        /// 激发路由事件（供外部调用）
        /// </summary>
        public void TriggerRoutedEvent(RouteEventId nId, string strInfo, object source)
        {
            MyRouteEventArgs newEventArgs = new MyRouteEventArgs(MyRouteEvent, source);

            newEventArgs.EventInfo = strInfo;
            newEventArgs.EventId = nId;
            // Handlers run on this element first and then on each parent in turn, unless one of
            // them marks the arguments as handled.
            RaiseEvent(newEventArgs);
        }

        public CRouteEvent()
            : base()
        {
        }
        /// <summary>
        /// Signature the event is registered with. Its typed arguments give handlers the id and the
        /// text.
        /// </summary>
        private delegate void MyRouteEventHandler(object sender, MyRouteEventArgs e);
    }
}
