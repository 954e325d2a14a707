/*
 * Enumerates outline vector icons, grouped by comments into navigation, document, status, time,
 * settings, action, chart, marker, map, mystic, element, alchemy and domain sets.
 */
namespace ThemeLibrary;

/// <summary>
/// Outline vector icons.
/// </summary>
public enum IconKind
{
    /// <summary>
    /// None is value zero, so a default IconKind means no icon. Later values are implicit and
    /// sequential, so inserting a member shifts the number of every member after it.
    /// </summary>
    None,

    // Navigation
    Home, Menu, Close, Plus, Minus, Check,
    ChevronLeft, ChevronRight, ChevronUp, ChevronDown,
    ArrowLeft, ArrowRight, ArrowUp, ArrowDown,
    Refresh, Undo, Redo, Search, Filter, Sort,
    MoreHorizontal, MoreVertical,

    // Document
    ExternalLink, Link, Copy, Cut, Paste, Edit, Trash,
    Save, Download, Upload, Share, Print,
    File, FileText, Folder, FolderOpen, Archive,
    Image, Music, Video, Code, Database, HardDrive, Cloud,

    // Status
    Info, Warning, Error, Success, Help,
    Bell, Lock, Unlock, Key, Shield,
    Eye, EyeOff,
    User, Users, Mail, Chat, Phone, Globe, Wifi,
    Send,

    // Time
    Clock, Calendar, Hourglass, History,

    // Settings
    Settings, Sliders, Wrench,

    // Action
    Power, Play, Pause, Stop,
    SkipForward, SkipBack,
    Volume, Mute, Microphone,

    // Chart
    LineChart, BarChart, PieChart, Table, List, Grid, Layers,

    // Marker
    Tag, Bookmark, Star, Heart, Flag, Pin,

    // Map
    Map, Compass,

    // Mystic
    Sun, Moon, Hexagram, Pentagram, EyeOfProvidence, Ankh, Saturn,
    Candle, Crystal, Scroll, Book, Quill,
    Infinity, YinYang,

    // Element
    Fire, Water, Wind, Mountain,

    // Alchemy
    AlchemyFire, AlchemyWater, AlchemyAir, AlchemyEarth,
    Mercury, Sulfur, Salt,

    // Domain
    Cards, Zodiac
}
