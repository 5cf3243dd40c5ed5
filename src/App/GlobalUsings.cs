// The charts call the grabbed edge ResizeEdge; it is the same thing as the rectangle handle enum.
global using ResizeEdge = Scopemate.Models.RectangleEnum;
