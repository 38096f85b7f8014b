/*
 * Routes key presses, each described as a key plus modifier bit flags, to registered consumers.
 * KeyboardEventSource keeps a list of key-to-consumer registrations and three optional consumers:
 * a focus filter, an active consumer and a default consumer. While a focus filter is set, it takes
 * only Escape and Return and keeps all other keys from every consumer. Without a filter, a press
 * reaches its registered consumer only if that consumer is the active one, or the default one when
 * no active consumer is set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace editorwpf.controllers
{
    public class KeyboardEvent
    {

        /// <summary>
        /// The modifier masks are bit flags OR-ed into modifiers_, so Ctrl+Shift is 0x0003.
        /// </summary>
        internal static uint modkey_mask_shift = 0x0001;
        internal static uint modkey_mask_ctrl = 0x0002;
        internal static uint modkey_mask_alt = 0x0004;

        internal KeyboardEvent(Key key, uint modifiers)
        {
            key_ = key;
            modifiers_ = modifiers;
        }

        internal KeyboardEvent(KeyboardEvent other)
        {
            key_ = other.key_;
            modifiers_ = other.modifiers_;
        }

        internal void set(Key key, uint modifiers)
        {
            key_ = key;
            modifiers_ = modifiers;
        }

        public override bool Equals(object obj)
        {
            KeyboardEvent kbevt = obj as KeyboardEvent;
            // Modifiers must match exactly, so a registration for Ctrl (0x0002) does not match
            // Ctrl+Shift (0x0003).
            return key_.Equals(kbevt.key_) && modifiers_ == kbevt.modifiers_;
        }

        internal Key key_;
        internal uint modifiers_;

    }

    /////

    internal class KeyboardEventSource
    {

        internal void register_consumer(KeyboardEvent evt, IKeyboardEventConsumer consumer)
        {
            // The first registration wins: a second consumer for an already registered key and
            // modifier combination is ignored.
            if (find_registration(evt) != null) {
                return;
            }
            // A copy is stored, so later set() calls on the caller's event object leave the
            // registration unchanged.
            consumers_.Add(new Pair(new KeyboardEvent(evt), consumer));
        }

        internal void set_focus_filter(IKeyboardEventConsumer consumer)
        {
            focus_filter_ = consumer;
        }

        internal void reset_focus_filter()
        {
            focus_filter_ = null;
        }

        internal void set_active_consumer(IKeyboardEventConsumer consumer)
        {
            active_consumer_ = consumer;
        }

        internal void reset_active_consumer()
        {
            active_consumer_ = null;
        }

        internal void set_default_consumer(IKeyboardEventConsumer consumer)
        {
            default_consumer_ = consumer;
        }

        internal bool invoke_kbevt_consumer(KeyboardEvent evt)
        {
            if (focus_filter_ != null) {
                // While a focus filter is set, only Escape and Return reach it, and any other key
                // returns false without reaching any consumer.
                if (evt.key_ == Key.Escape || evt.key_ == Key.Return) {
                    focus_filter_.key_down(evt);
                    return true;
                } else {
                    return false;
                }
            }
            Pair registration = find_registration(evt);
            if (registration != null)
            {
                // The active consumer takes precedence over the default one. The press is
                // delivered only if the registration names that same consumer, compared by
                // reference.
                IKeyboardEventConsumer consumer = active_consumer_ != null ? active_consumer_ : default_consumer_;
                if (consumer != null && registration.consumer == consumer)
                {
                    consumer.key_down(evt);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear search that returns the first registration whose event equals evt, or null.
        /// </summary>
        private Pair find_registration(KeyboardEvent evt)
        {
            Pair found_registration = null;
            foreach (Pair registration in consumers_) {
                if (registration.evt.Equals(evt)) {
                    found_registration = registration;
                    break;
                }
            }
            return found_registration;
        }

        private class Pair
        {
            internal Pair(KeyboardEvent evt_, IKeyboardEventConsumer consumer_)
            {
                evt = evt_;
                consumer = consumer_;
            }

            internal KeyboardEvent evt;
            internal IKeyboardEventConsumer consumer;
        }

        private List<Pair> consumers_ = new List<Pair>();
        private IKeyboardEventConsumer focus_filter_;
        private IKeyboardEventConsumer active_consumer_;
        private IKeyboardEventConsumer default_consumer_;

    }
}
