/*
 * Hosts the node graph canvas (`nodeview_control`) with a toolbar and an add-node popup, and turns
 * toolbar clicks and keyboard shortcuts into calls on `MainController`. `set_controller` must run
 * before any command, since every command goes through `main_controller_`. Shortcuts registered
 * there come back through `key_down`. Each command method follows one pattern: skip while the
 * canvas is captured, clear any old message, let the controller fill an error string by ref, and
 * show that string if it is non-empty. Shift+N opens a popup of node types filtered by typed
 * letters; Up/Down move the selection, Return picks or pages, and Escape or focus loss closes it.
 */
using editorwpf.controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace editorwpf
{
	public partial class NodeView : UserControl, IKeyboardEventConsumer
	{
		public NodeView()
		{
			InitializeComponent();

			// Sized by `TBIMG_COUNT`, so every enum value before it is a valid index; the images
			// must be loaded before any `endisable_*` call reads them.
			toolbar_images_ = new BitmapImage[(int)e_tbimg.TBIMG_COUNT];
			load_toolbar_images();

			popup_list_ = new PopupList();
			popup_list_.PlacementTarget = this;
			popuplist_listener_ = new PopupListListener( this );
			popup_list_.set_listener( popuplist_listener_ );

			// Assumes the XAML root content is a `Grid`; any other root makes this cast throw
			// `InvalidCastException`.
			Grid g = (Grid)this.Content;
			g.Children.Add( popup_list_ );

			nodeview_control.set_nodeview( this );
		}

		/// <summary>
		/// Stores the controller, passes it on to the canvas, then registers the shortcuts this
		/// view handles.
		/// </summary>
		internal void set_controller( MainController main_controller )
		{
			main_controller_ = main_controller;
			nodeview_control.set_controller( main_controller_ );

			// One `KeyboardEvent` object is mutated between registrations, so each key keeps the
			// `modifiers_` set by the last assignment before it. The result is: Delete, X, M with
			// no modifier; Shift+D, Shift+C, Shift+U; Ctrl+C, Ctrl+V; Escape and Return with no
			// modifier; Shift+N. Reordering these lines changes which combinations get registered.
			KeyboardEvent key_evt = new KeyboardEvent( Key.Delete, 0 );
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.X;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.M;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.D;
			key_evt.modifiers_ = KeyboardEvent.modkey_mask_shift;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.C;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.U;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.C;
			key_evt.modifiers_ = KeyboardEvent.modkey_mask_ctrl;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.V;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.Escape;
			key_evt.modifiers_ = 0;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.Return;
			main_controller_.register_consumer( key_evt, this );
			key_evt.key_ = Key.N;
			key_evt.modifiers_ = KeyboardEvent.modkey_mask_shift;
			main_controller_.register_consumer( key_evt, this );
		}

		/// <summary>
		/// Returns true when the event is consumed and false to let it go on. For D, C, U and N the
		/// modifiers are checked again, and a non-matching combination breaks out to the final
		/// `return false`.
		/// </summary>
		public bool key_down( KeyboardEvent evt )
		{
			switch( evt.key_ )
			{
			case Key.Delete:
				this.delete_nodes();
				return true;
			case Key.X:
				this.toggle_disabled_node();
				return true;
			case Key.M:
				this.toggle_minimized_node();
				return true;
			case Key.D:
				if( ( evt.modifiers_ & KeyboardEvent.modkey_mask_shift ) != 0 )
				{
					this.duplicate_node();
					return true;
				}
				break;
			case Key.C:
				// Shift without Ctrl connects nodes, and Ctrl without Shift copies. Any other mix
				// of the two, such as Ctrl+Shift+C, falls through unhandled.
				if( ( evt.modifiers_ & KeyboardEvent.modkey_mask_shift ) != 0 && ( evt.modifiers_ & KeyboardEvent.modkey_mask_ctrl ) == 0 )
				{
					this.connect_nodes();
					return true;
				}
				else if( ( evt.modifiers_ & KeyboardEvent.modkey_mask_shift ) == 0 && ( evt.modifiers_ & KeyboardEvent.modkey_mask_ctrl ) != 0 )
				{
					this.copy_node_to_clipboard();
					return true;
				}
				break;
			case Key.U:
				if( ( evt.modifiers_ & KeyboardEvent.modkey_mask_shift ) != 0 )
				{
					this.unconnect_nodes();
					return true;
				}
				break;
			case Key.V:
				if( ( evt.modifiers_ & KeyboardEvent.modkey_mask_shift ) == 0 && ( evt.modifiers_ & KeyboardEvent.modkey_mask_ctrl ) != 0 )
				{
					this.paste_node_from_clipboard();
				}
				return true;
			case Key.N:
				// Only Shift+N opens the popup; a plain N is not consumed.
				if( ( evt.modifiers_ & KeyboardEvent.modkey_mask_shift ) == 0 )
				{
					break;
				}

				// While the canvas is in capture mode the key is swallowed without opening the
				// popup.
				if( nodeview_control.is_captured() )
				{
					return true;
				}
				if( !main_controller_.project_has_active_graph() )
				{
					nodeview_control.show_msg_popup( "No active graph.", "" );
					return true;
				}
				// The popup is hidden and the filter re-applied before showing from entry 0, so
				// the list always starts at its first page.
				popup_list_.hide();
				fill_addnode_popup_list();
				show_addnode_popup( 0 );
				return true;
			case Key.Return: // For popup navigation.
				// Return is swallowed but ignored when no add-node popup is open.
				if( !this.addnode_popup_active_ )
				{
					return true;
				}
				if( this.addnode_nodetypename_list_.Count == 0 )
				{
					return true;
				}
				this.popup_list_.hide();
				int popupsel = this.popup_list_.sel_index();
				// The paging entries move `start_index` one page forward or back. Casting the
				// negative page size to uint makes the addition wrap, so it subtracts: start 20
				// with 10 per page gives 20 + 4294967286, which wraps to 10.
				if( popupsel == PopupList.NEXT_IDX || popupsel == PopupList.PREV_IDX )
				{
					int entries_per_page = (int)this.popup_list_.entries_per_page();
					this.show_addnode_popup( this.popup_list_.start_index() + ( popupsel == PopupList.NEXT_IDX ? (uint)( entries_per_page ) : unchecked( (uint)(-entries_per_page ) ) ) );
				}
				else
				{
					// Cancel runs first so the focus filter and typed filter are reset before the
					// node is created. When the list shows only the "No matches." placeholder,
					// `nodetype_list_` is empty and nothing is created.
					this.popup_list_cancelled();
					if( this.nodetype_list_.Count != 0 )
					{
						// The row in the full list is the page's start index plus the row within
						// the page, since `nodetype_list_` and the shown names share indices.
						main_controller_.newnode_clicked( this.nodetype_list_[(int)this.popup_list_.start_index() + popupsel].type, false );
					}
				}
				return true;
			case Key.Escape:
				// For popup navigation.
				if( this.addnode_popup_active_ )
				{
					this.popup_list_cancelled();
					return true;
				}
				// With no popup open, Escape leaves the canvas's capture mode instead.
				nodeview_control.cancel_capture_mode();
				return true;
			default:
				break;
			}

			return false;
		}

		/// <summary>
		/// Letters extend the filter and a backspace character (0x08) drops its last char. Any
		/// non-empty input re-runs the filter and reshows from entry 0, even if the filter did not
		/// change.
		/// </summary>
		private void UserControl_TextInput( object sender, TextCompositionEventArgs e )
		{
			// For popup navigation.
			if( !addnode_popup_active_ )
			{
				return;
			}

			string t = e.Text;
			int tl = t.Length;
			for( int i = 0; i < tl; ++i )
			{
				if( char.IsLetter( t[i] ) )
				{
					addnode_entered_filter_.Append( t[i] );
				}
				else if( t[i] == 0x08 && addnode_entered_filter_.Length > 0 )
				{
					addnode_entered_filter_.Remove( addnode_entered_filter_.Length - 1, 1 );
				}
			}

			if( tl != 0 )
			{
				popup_list_.hide();
				fill_addnode_popup_list();
				show_addnode_popup( 0 );
			}
		}

		private void UserControl_KeyDown( object sender, KeyEventArgs e )
		{
			// For popup navigation.
			if( !addnode_popup_active_ )
			{
				return;
			}

			Key key = e.Key;
			switch( key )
			{
			// Marked handled so the arrow keys move the popup selection and nothing else receives
			// them.
			case Key.Down:
				popup_list_.down();
				e.Handled = true;
				break;
			case Key.Up:
				popup_list_.up();
				e.Handled = true;
				break;
			default:
				break;
			}
		}

		/// <summary>
		/// Losing focus while the popup is open closes it and clears the typed filter.
		/// </summary>
		private void UserControl_LostFocus( object sender, RoutedEventArgs e )
		{
			// For popup navigation.
			if( !addnode_popup_active_ )
			{
				return;
			}
			popup_list_cancelled();
		}

		internal void redraw_nodeviewcontrol()
		{
			nodeview_control.InvalidateVisual();
		}

		internal void abort_capture_mode()
		{
			nodeview_control.abort_capture_mode();
		}

		/// <summary>
		/// Each button gets both the enabled flag and the matching normal or disabled image, since
		/// a disabled button would otherwise still show its active icon. The casts assume each
		/// button's `Content` is an `Image`.
		/// </summary>
		internal void endisable_align_commands( bool enable )
		{
			button_align_nodes_left.IsEnabled = enable;
			button_align_nodes_right.IsEnabled = enable;
			button_align_nodes_top.IsEnabled = enable;
			button_align_nodes_bottom.IsEnabled = enable;

			( (Image)button_align_nodes_left.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_LEFT] : toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_LEFT_DISABLED];
			( (Image)button_align_nodes_right.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_RIGHT] : toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_RIGHT_DISABLED];
			( (Image)button_align_nodes_top.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_TOP] : toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_TOP_DISABLED];
			( (Image)button_align_nodes_bottom.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_BOTTOM] : toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_BOTTOM_DISABLED];
		}

		internal void endisable_connectnodes_command( bool enable )
		{
			button_connect_nodes.IsEnabled = enable;

			( (Image)button_connect_nodes.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_CONNECT_NODES] : toolbar_images_[(int)e_tbimg.TBIMG_CONNECT_NODES_DISABLED];
		}

		internal void endisable_unconnectnodes_command( bool enable )
		{
			button_unconnect_nodes.IsEnabled = enable;

			( (Image)button_unconnect_nodes.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_UNCONNECT_NODES] : toolbar_images_[(int)e_tbimg.TBIMG_UNCONNECT_NODES_DISABLED];
		}

		internal void endisable_duplicatenode_command( bool enable )
		{
			button_duplicate_node.IsEnabled = enable;

			( (Image)button_duplicate_node.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_DUPLICATE_NODES] : toolbar_images_[(int)e_tbimg.TBIMG_DUPLICATE_NODES_DISABLED];
		}

		internal void endisable_copynode_command( bool enable )
		{
			button_copy_node.IsEnabled = enable;

			( (Image)button_copy_node.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_COPY_NODES] : toolbar_images_[(int)e_tbimg.TBIMG_COPY_NODES_DISABLED];
		}

		internal void endisable_pastenode_command( bool enable )
		{
			button_paste_node.IsEnabled = enable;

			( (Image)button_paste_node.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_PASTE_NODES] : toolbar_images_[(int)e_tbimg.TBIMG_PASTE_NODES_DISABLED];
		}

		internal void endisable_deletenodes_command( bool enable )
		{
			button_delete_nodes.IsEnabled = enable;

			( (Image)button_delete_nodes.Content ).Source = enable ? toolbar_images_[(int)e_tbimg.TBIMG_DELETE] : toolbar_images_[(int)e_tbimg.TBIMG_DELETE_DISABLED];
		}

		/// <summary>
		/// Only `IsEnabled` changes here; these two buttons have no disabled image in `e_tbimg`.
		/// </summary>
		internal void endisable_toggledisable_command( bool enable )
		{
			button_toggle_disable.IsEnabled = enable;
		}

		internal void endisable_toggleminimized_command( bool enable )
		{
			button_toggle_minimized.IsEnabled = enable;
		}

		/// <summary>
		/// Maps the clicked button to an alignment direction. A sender that is none of the four
		/// align buttons throws, so this handler must be wired only to them.
		/// </summary>
		private void align_nodes_clicked( object sender, RoutedEventArgs e )
		{
			MainController.e_align_nodes dir = MainController.e_align_nodes.LEFT;
			if( sender == button_align_nodes_left )
			{
				dir = MainController.e_align_nodes.LEFT;
			}
			else if( sender == button_align_nodes_right )
			{
				dir = MainController.e_align_nodes.RIGHT;
			}
			else if( sender == button_align_nodes_top )
			{
				dir = MainController.e_align_nodes.TOP;
			}
			else if( sender == button_align_nodes_bottom )
			{
				dir = MainController.e_align_nodes.BOTTOM;
			}
			else
			{
				throw new InvalidOperationException();
			}

			main_controller_.nodeview_align_nodes_clicked( dir );
		}

		private void connect_nodes_clicked( object sender, RoutedEventArgs e )
		{
			connect_nodes();
		}

		private void unconnect_nodes_clicked( object sender, RoutedEventArgs e )
		{
			unconnect_nodes();
		}

		private void duplicate_node_clicked( object sender, RoutedEventArgs e )
		{
			duplicate_node();
		}

		private void copy_node_clicked( object sender, RoutedEventArgs e )
		{
			copy_node_to_clipboard();
		}

		private void paste_node_clicked( object sender, RoutedEventArgs e )
		{
			paste_node_from_clipboard();
		}

		private void delete_nodes_clicked( object sender, RoutedEventArgs e )
		{
			delete_nodes();
		}

		private void toggle_disabled_clicked( object sender, RoutedEventArgs e )
		{
			toggle_disabled_node();
		}

		private void toggle_minimized_clicked( object sender, RoutedEventArgs e )
		{
			toggle_minimized_node();
		}

		/// <summary>
		/// No-op while the canvas is captured. The old message popup is hidden first, so an error
		/// from an earlier command does not stay on screen after this one.
		/// </summary>
		private void delete_nodes()
		{
			if( nodeview_control.is_captured() )
			{
				return;
			}

			nodeview_control.hide_msg_popup();
			string errortext = "";
			// The controller reports failure only by writing a non-empty text into `errortext`; an
			// empty string means success, and nothing is shown.
			main_controller_.delete_selected_nodes( ref errortext );
			if( errortext.Length != 0 )
			{
				// The second argument is the popup's caption, which names the command that failed.
				nodeview_control.show_msg_popup( errortext, "Delete Nodes" );
			}
		}

		private void toggle_disabled_node()
		{
			if( nodeview_control.is_captured() )
			{
				return;
			}

			nodeview_control.hide_msg_popup();
			string errortext = "";
			// Same capture, hide and report pattern as `delete_nodes`, with this command's own
			// caption.
			main_controller_.toggle_disabled_selected_node( ref errortext );
			if( errortext.Length != 0 )
			{
				nodeview_control.show_msg_popup( errortext, "Toggle Disable Node" );
			}
		}

		private void connect_nodes()
		{
			if( nodeview_control.is_captured() )
			{
				return;
			}

			nodeview_control.hide_msg_popup();
			string errortext = "";
			// Same pattern as `delete_nodes`; shared by Shift+C and the connect toolbar button.
			main_controller_.connect_nodes( ref errortext );
			if( errortext.Length != 0 )
			{
				nodeview_control.show_msg_popup( errortext, "Connect Nodes" );
			}
		}

		private void unconnect_nodes()
		{
			if( nodeview_control.is_captured() )
			{
				return;
			}

			nodeview_control.hide_msg_popup();
			string errortext = "";
			// Same pattern as `delete_nodes`; shared by Shift+U and the unconnect toolbar button.
			main_controller_.unconnect_nodes( ref errortext );
			if( errortext.Length != 0 )
			{
				nodeview_control.show_msg_popup( errortext, "Unconnect Nodes" );
			}
		}

		private void duplicate_node()
		{
			if( nodeview_control.is_captured() )
			{
				return;
			}

			nodeview_control.hide_msg_popup();
			string errortext = "";
			// Same pattern as `delete_nodes`; shared by Shift+D and the duplicate toolbar button.
			main_controller_.duplicate_selected_node( ref errortext, false );
			if( errortext.Length != 0 )
			{
				nodeview_control.show_msg_popup( errortext, "Duplicate Node" );
			}
		}

		private void copy_node_to_clipboard()
		{
			if( nodeview_control.is_captured() )
			{
				return;
			}

			nodeview_control.hide_msg_popup();
			string errortext = "";
			// Same pattern as `delete_nodes`; shared by Ctrl+C and the copy toolbar button.
			main_controller_.copy_selected_node( ref errortext );
			if( errortext.Length != 0 )
			{
				nodeview_control.show_msg_popup( errortext, "Copy Node to Clipboard" );
			}
		}

		private void paste_node_from_clipboard()
		{
			if( nodeview_control.is_captured() )
			{
				return;
			}

			nodeview_control.hide_msg_popup();
			string errortext = "";
			// Same pattern as `delete_nodes`; shared by Ctrl+V and the paste toolbar button.
			main_controller_.paste_node( ref errortext, false );
			if( errortext.Length != 0 )
			{
				nodeview_control.show_msg_popup( errortext, "Paste Node from Clipboard" );
			}
		}

		private void toggle_minimized_node()
		{
			if( nodeview_control.is_captured() )
			{
				return;
			}

			nodeview_control.hide_msg_popup();
			string errortext = "";
			// Same pattern as `delete_nodes`; shared by M and the minimize toolbar button.
			main_controller_.toggle_minimized_selected_nodes( ref errortext );
			if( errortext.Length != 0 )
			{
				nodeview_control.show_msg_popup( errortext, "Toggle Minimize Node" );
			}
		}

		/// <summary>
		/// Shows the current name list from `start_index`. If `popup_list_.show` fails, it returns
		/// false and leaves `addnode_popup_active_` as it was. Callers here ignore the return
		/// value.
		/// </summary>
		private bool show_addnode_popup( uint start_index )
		{
			popup_list_.set_list( addnode_nodetypename_list_ );
			if( !popup_list_.show( 0, start_index ) )
			{
				return false;
			}

			// Set only after a successful show; it gates the TextInput, KeyDown, LostFocus, Return
			// and Escape handling.
			addnode_popup_active_ = true;

			// Focus this control to be able to receive keyboard events while popup is shown.
			main_controller_.set_focus_filter( this );
			this.Focus();

			return true;
		}

		/// <summary>
		/// Rebuilds both lists from the current filter text, so `fill_addnode_popup_list` must run
		/// before `show_addnode_popup`. The name list is reused and cleared rather than
		/// reallocated.
		/// </summary>
		private void fill_addnode_popup_list()
		{
			nodetype_list_ = main_controller_.filtered_node_types( addnode_entered_filter_.ToString() );
			if( addnode_nodetypename_list_ != null )
			{
				addnode_nodetypename_list_.Clear();
			}
			else
			{
				addnode_nodetypename_list_ = new List<string>();
			}

			if( nodetype_list_.Count != 0 )
			{
				foreach( MainController.FilterNodes_NodeInfo ni in nodetype_list_ )
				{
					addnode_nodetypename_list_.Add( ni.name );
				}
			}
			else
			{
				// A single placeholder row keeps the popup non-empty, while `nodetype_list_` stays
				// empty. The Return handler checks that emptiness before indexing.
				addnode_nodetypename_list_.Add( "No matches." );
			}
		}

		/// <summary>
		/// Common exit for the popup, used by Escape, a Return selection, focus loss on either
		/// control and the listener. It restores the controller's focus filter, hides the list,
		/// forgets the typed filter and clears the active flag.
		/// </summary>
		internal void popup_list_cancelled()
		{
			main_controller_.reset_focus_filter();
			popup_list_.hide();
			addnode_entered_filter_.Clear();
			addnode_popup_active_ = false;
		}

		/// <summary>
		/// Receives keys forwarded from the popup itself. Only A–Z and Backspace are used; other
		/// keys are dropped without a refresh.
		/// </summary>
		internal void popup_list_entered_char( Key c )
		{
			bool char_key = ( c >= Key.A && c <= Key.Z );
			bool backspace_key = ( c == Key.Back );
			if( !char_key && !backspace_key )
			{
				return;
			}

			bool ignore_backspace = false;

			if( char_key )
			{
				// `StringBuilder` has no `Key` overload, so this boxes the enum and appends its
				// name, for example "Q" for `Key.Q`.
				addnode_entered_filter_.Append( c );
			}
			else if( addnode_entered_filter_.Length != 0 )
			{
				addnode_entered_filter_.Remove( addnode_entered_filter_.Length - 1, 1 );
			}
			else
			{
				// Backspace on an empty filter changes nothing, so the popup is not rebuilt.
				ignore_backspace = true;
			}

			if( !ignore_backspace )
			{
				popup_list_.hide();
				fill_addnode_popup_list();
				show_addnode_popup( 0 );
			}
		}

		/// <summary>
		/// Indices into `toolbar_images_`, in pairs of a normal image followed by its disabled
		/// image. `TBIMG_COUNT` must stay last because it sizes the array; a new entry needs a slot
		/// before it and a load line in `load_toolbar_images`.
		/// </summary>
		private enum e_tbimg
		{
			TBIMG_ALIGN_LEFT = 0,
			TBIMG_ALIGN_LEFT_DISABLED,
			TBIMG_ALIGN_RIGHT,
			TBIMG_ALIGN_RIGHT_DISABLED,
			TBIMG_ALIGN_TOP,
			TBIMG_ALIGN_TOP_DISABLED,
			TBIMG_ALIGN_BOTTOM,
			TBIMG_ALIGN_BOTTOM_DISABLED,
			TBIMG_CONNECT_NODES,
			TBIMG_CONNECT_NODES_DISABLED,
			TBIMG_UNCONNECT_NODES,
			TBIMG_UNCONNECT_NODES_DISABLED,
			TBIMG_DUPLICATE_NODES,
			TBIMG_DUPLICATE_NODES_DISABLED,
			TBIMG_COPY_NODES,
			TBIMG_COPY_NODES_DISABLED,
			TBIMG_PASTE_NODES,
			TBIMG_PASTE_NODES_DISABLED,
			TBIMG_DELETE,
			TBIMG_DELETE_DISABLED,
			TBIMG_COUNT
		};

		/// <summary>
		/// Loads each toolbar icon from the application's packaged resources by pack URI. Any enum
		/// slot not assigned here stays null.
		/// </summary>
		private void load_toolbar_images()
		{
			toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_LEFT] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/align-left.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_LEFT_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/align-left-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_RIGHT] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/align-right.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_RIGHT_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/align-right-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_TOP] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/align-top.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_TOP_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/align-top-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_BOTTOM] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/align-bottom.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_ALIGN_BOTTOM_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/align-bottom-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_CONNECT_NODES] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/connect-nodes.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_CONNECT_NODES_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/connect-nodes-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_UNCONNECT_NODES] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/unconnect-nodes.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_UNCONNECT_NODES_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/unconnect-nodes-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_DUPLICATE_NODES] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/duplicate-nodes.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_DUPLICATE_NODES_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/duplicate-nodes-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_COPY_NODES] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/copy-nodes.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_COPY_NODES_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/copy-nodes-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_PASTE_NODES] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/paste-nodes.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_PASTE_NODES_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/paste-nodes-disabled.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_DELETE] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/delete.png" ) );
			toolbar_images_[(int)e_tbimg.TBIMG_DELETE_DISABLED] = new BitmapImage( new Uri( "pack://application:,,,/tbimg/delete-disabled.png" ) );
		}

		/// <summary>
		/// Forwards the popup's callbacks to the owning view. Typed characters refine the filter,
		/// and focus loss cancels the popup.
		/// </summary>
		private class PopupListListener : PopupList.IListener
		{
			private NodeView target_;

			internal PopupListListener( NodeView target )
			{
				target_ = target;
			}

			public void entered_char( Key c )
			{
				target_.popup_list_entered_char( c );
			}

			public void focus_lost()
			{
				target_.popup_list_cancelled();
			}
		}

		/// <summary>
		/// Null until `set_controller` runs.
		/// </summary>
		MainController main_controller_;

		PopupList popup_list_;
		/// <summary>
		/// Node types matching the current filter, in the same order as
		/// `addnode_nodetypename_list_`, so a popup row index selects its type here.
		/// </summary>
		List<MainController.FilterNodes_NodeInfo> nodetype_list_;
		List<string> addnode_nodetypename_list_;
		/// <summary>
		/// Letters typed while the popup is open. It is cleared by `popup_list_cancelled`, so each
		/// new popup starts unfiltered.
		/// </summary>
		StringBuilder addnode_entered_filter_ = new StringBuilder();
		bool addnode_popup_active_;
		/// <summary>
		/// Kept in a field so the listener given to `popup_list_` stays referenced by this view.
		/// </summary>
		PopupList.IListener popuplist_listener_;

		BitmapImage[] toolbar_images_;
	}
}
