/*
 * Makes a button, toggle or other selectable in the author panel react to the highlighted object
 * and dispatch its events by name. On each highlight it can show itself only for types in
 * _visibleFor and enable interaction only for types in _interactableFor; without visibility
 * filtering it always counts as visible. In Start it finds the nearest AuthorMenuButtonHandlers
 * above it and looks up _methodToCall by reflection. It then wires the Button click or Toggle
 * change to invoke that method.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using XR.Assembly;

namespace Tallafen.Guides.UI
{
    [RequireComponent(typeof(Selectable))]
    public class AuthorPanelSelectable : MonoBehaviour, IAuthorPanelElement
    {
        public enum SelectableType { Button, Toggle, Slider, Misc }
        public SelectableType Type;

        public bool _useVisibility = false;
        public GuideObjectType _visibleFor;
        public bool _useInteractability = false;
        public GuideObjectType _interactableFor;
        public string _methodToCall;

        protected ButtonBehaviour _buttonBehaviour;
        protected Selectable _selectable;
        protected bool _isVisible = false;
        protected bool _useVisibilityOn;
        protected bool _isInteractable;
        protected bool _useInteractabilityOn;
        protected AuthorMenuButtonHandlers _buttonHandlers;
        protected MethodInfo _onButtonPress;

        public bool IsVisible { get { return _isVisible; } }

        /// <summary>
        /// The _use...On copies are taken in Start, so changing the public flags afterwards has no
        /// effect on filtering.
        /// </summary>
        public virtual void NewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
            if (_useVisibilityOn)
            {
                SetVisibilityState(guidesObject, cadNode);
            }
            else
            {
                _isVisible = true;
            }

            if (_useInteractabilityOn)
            {
                SetInteractabilityState(guidesObject, cadNode);
            }
        }

        public virtual void LateNewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
        }

        protected virtual void SetVisibilityState(GuidesObject guidesObject, CADNode node)
        {
            // HasFlag is true when all bits of the object's type are set in _visibleFor. A mask
            // combining Component and Shape therefore shows for either type, assuming the enum
            // values are distinct bits.
            _isVisible = _visibleFor.HasFlag(guidesObject.ObjectType);
            gameObject.SetActive(_isVisible);
        }

        protected void SetInteractabilityState(GuidesObject guidesObject, CADNode node)
        {
            _isInteractable = _interactableFor.HasFlag(guidesObject.ObjectType);

            // When a ButtonBehaviour is present it receives the interactable state instead of the
            // Selectable.
            if (_buttonBehaviour != null)
            {
                _buttonBehaviour.interactable = _isInteractable;
            }
            else
            {
                _selectable.interactable = _isInteractable;
            }
        }

        protected virtual void OnClick()
        {
            // Passing null arguments means a button's handler method must take no parameters.
            _onButtonPress.Invoke(_buttonHandlers , null);
        }

        protected void OnToggled(bool isOn)
        {
            // A toggle's handler must take exactly one bool, the new toggle state.
            _onButtonPress.Invoke(_buttonHandlers, new object[] { isOn });
        }

        protected virtual void Start()
        {
            _selectable = GetComponent<Selectable>();
            _buttonBehaviour = GetComponent<ButtonBehaviour>();
            _useInteractabilityOn = _useInteractability;
            _useVisibilityOn = _useVisibility;

            //Gets the AuthorMenuButtonHandlers.cs component from the first parent up.
            _buttonHandlers = GetComponentInParent<AuthorMenuButtonHandlers>();
            //Gets the method to call from the AuthorMenuButtonHandlers component using the method name.
            _onButtonPress = _buttonHandlers.GetType().GetMethod(_methodToCall);

            // Button and Toggle types get listeners; Slider and Misc get none, so for them
            // _methodToCall is looked up but never invoked here.
            if (Type == SelectableType.Button)
            {
                //Adds the corrent function to the buttons on click event
                if (GetComponent<UnityEngine.UI.Button>() == null)
                {
                    Debug.LogError(gameObject.name);
                }
                GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => { OnClick(); });
            }
            else if (Type == SelectableType.Toggle)
            {
                //Adds the corrent function to the toggles onValueChanged event
                GetComponent<UnityEngine.UI.Toggle>().onValueChanged.AddListener((bool value) => { OnToggled(value); });
            }
        }
    }
}
