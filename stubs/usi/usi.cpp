// Stand-in for the native USI runtime and one store plug-in, store type "TEXT", that reads the
// text format the README gives. It implements only the calls the plug-in's jobs make, with the
// signatures of src/TELRAVIK/USI/Api.cs. The build compiles it into libusi.so (stubs/usi/usi.targets).
//
// Every handle is the caller's and is freed by usiRelease, in any order: a handle keeps what it
// needs alive itself. No state is shared between environments, so calls on different
// environments may run on different threads at once.
#include <algorithm>
#include <codecvt>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <deque>
#include <fstream>
#include <locale>
#include <memory>
#include <regex>
#include <sstream>
#include <string>
#include <type_traits>
#include <vector>

// The codes of tUsiStatus and tUsiType (src/TELRAVIK/USI/UsiTypes.cs) that this file uses.
enum
{
    eUSI_ILLEGAL_TYPE_CONVERSION = -1002,
    eUSI_ILLEGAL_PARAMETER_VALUE = -1007,
    eUSI_CONTAINER_ILLEGAL_INDEX = -1102,
    eUSI_INSTLIST_ILLEGAL_INDEX = -1200,
    eUSI_STORE_NOT_MY_FILE = -1309,
    eUSI_PATH_INVALID = -1500,
    eUSI_INSTANCE_ATTRIBUTE_DOES_NOT_EXIST = -1601,
    eUSI_INSTANCE_CANNOT_CREATE_MATRIX = -1602,
    eUSI_ENVIRONMENT_CANNOT_OPEN_STORE = -1900,
    eUSI_ENVIRONMENT_UNKNOWN_STORETYPE = -1906,
    eUSI_BULK_READ_FAILED = -2105,
    eUSI_BULK_NO_DATA_AVAILABLE = -2107,
};
enum
{
    eNoTypeUsi, eInt8Usi, eInt16Usi, eInt32Usi, eInt64Usi, eUInt8Usi, eUInt16Usi, eUInt32Usi, eUInt64Usi,
    eFloat32Usi, eFloat64Usi, eStringUsi = 23, eTimeUsi = 30
};

using Converter = std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t>;

// A string handle: the three pointer fields that tUsiString reads, then the text they point into.
struct UsiString
{
    const char16_t* begin;
    const char16_t* end;
    const char16_t* storage_end;
    std::u16string text;
};

// Values as the file gives them: their type, and each value as its text (UTF-8).
struct Values
{
    int type;
    std::vector<std::string> items;
};

// An element of a file: kind 0 the root, 1 a group, 2 a channel.
struct Element
{
    int kind;
    std::vector<std::pair<std::string, Values>> attributes;
    Values values{eNoTypeUsi, {}};
    std::vector<Element*> children;
    Element* parent;
};

struct File
{
    std::shared_ptr<std::string> timeFormat;
    std::deque<Element> elements;  // the root first
};

struct Handle
{
    virtual ~Handle() {}
};

struct Environment : Handle
{
    std::shared_ptr<std::string> timeFormat = std::make_shared<std::string>("YYYY-MM-DD hh:mm:ss.fff");
};

// A store (no element), an instance, a group's channel matrix, or a list of instances.
struct Node : Handle
{
    std::shared_ptr<File> file;
    Element* element;
    std::vector<Element*> list;
};

struct Bulk : Handle
{
    std::shared_ptr<File> file;
    const Values* values;
    bool asText = false;
};

struct Container : Handle
{
    std::shared_ptr<std::string> timeFormat;
    int type;
    std::vector<std::string> items;
    std::vector<unsigned char> array;
    std::vector<std::unique_ptr<UsiString>> strings;
};

static const std::vector<std::string> baseAttributes[] = {
    {"name", "description", "title", "author", "datetime"},
    {"name", "description"},
    {"name", "description", "unit_string", "minimum", "maximum"}};
static const char* typeNames[] = {"", "int8", "int16", "int32", "int64", "uint8", "uint16", "uint32", "uint64", "float32", "float64"};
static const std::regex wholeNumber("[-+]?[0-9]+");
static const std::regex number("[-+]?([0-9]+\\.?[0-9]*|\\.[0-9]+)([eE][-+]?[0-9]+)?");
static const std::regex timeText("[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}(\\.[0-9]{3})?");
static const Values noValue{eStringUsi, {}};

template <class T> static T* as(void* handle)
{
    return static_cast<T*>(static_cast<Handle*>(handle));
}

static void* fail(int* status, int code)
{
    *status = code;
    return nullptr;
}

static UsiString* newString(const std::u16string& text)
{
    UsiString* s = new UsiString{nullptr, nullptr, nullptr, text};
    s->begin = s->text.c_str();
    s->end = s->begin + s->text.size();
    s->storage_end = s->end + 1;
    return s;
}

static std::string text(void* usiString)
{
    return Converter().to_bytes(static_cast<UsiString*>(usiString)->text);
}

static Handle* newNode(const std::shared_ptr<File>& file, Element* element)
{
    Node* node = new Node;
    node->file = file;
    node->element = element;
    return node;
}

static Handle* newBulk(const std::shared_ptr<File>& file, const Values* values)
{
    Bulk* bulk = new Bulk;
    bulk->file = file;
    bulk->values = values;
    return bulk;
}

static Container* newContainer(int type, const std::shared_ptr<std::string>& timeFormat)
{
    Container* container = new Container;
    container->type = type;
    container->timeFormat = timeFormat;
    return container;
}

static bool isBase(const Element* element, const std::string& name)
{
    const std::vector<std::string>& base = baseAttributes[element->kind];
    return std::find(base.begin(), base.end(), name) != base.end();
}

// A time "YYYY-MM-DD hh:mm:ss.fff" as the pattern's tokens YYYY MM DD hh mm ss fff lay it out.
static std::string formatTime(const std::string& time, const std::string& pattern)
{
    static const char* tokens[] = {"YYYY", "MM", "DD", "hh", "mm", "ss", "fff"};
    int fields[7] = {0, 0, 0, 0, 0, 0, 0};
    sscanf(time.c_str(), "%d-%d-%d %d:%d:%d.%d", &fields[0], &fields[1], &fields[2], &fields[3], &fields[4], &fields[5], &fields[6]);
    std::string result;
    for (size_t i = 0; i < pattern.size();)
    {
        int t = 0;
        while (t < 7 && pattern.compare(i, strlen(tokens[t]), tokens[t]) != 0)
        {
            t++;
        }
        if (t == 7)
        {
            result += pattern[i++];
            continue;
        }
        char field[16];
        snprintf(field, sizeof field, "%0*d", (int)strlen(tokens[t]), fields[t]);
        result += field;
        i += strlen(tokens[t]);
    }
    return result;
}

static std::string trim(const std::string& s)
{
    size_t first = s.find_first_not_of(" \t\r");
    return first == std::string::npos ? "" : s.substr(first, s.find_last_not_of(" \t\r") - first + 1);
}

// An attribute's type comes from its text: a time, a whole number (int32), another number, or a string.
static Values attribute(const std::string& value)
{
    long long whole = strtoll(value.c_str(), nullptr, 10);
    int type = std::regex_match(value, timeText) ? eTimeUsi
        : std::regex_match(value, wholeNumber) && whole >= INT32_MIN && whole <= INT32_MAX ? eInt32Usi
        : std::regex_match(value, number) ? eFloat64Usi : eStringUsi;
    return Values{type, {value}};
}

// "TYPE: a, b, c" as a channel's values; false where the type is unknown or an item isn't of it.
static bool channelValues(const std::string& value, Values& values)
{
    size_t colon = value.find(':');
    std::string typeName = trim(value.substr(0, colon));
    values.type = typeName == "string" ? eStringUsi : typeName == "time" ? eTimeUsi : eNoTypeUsi;
    for (int t = eInt8Usi; t <= eFloat64Usi; t++)
    {
        values.type = typeName == typeNames[t] ? t : values.type;
    }
    if (colon == std::string::npos || values.type == eNoTypeUsi)
    {
        return false;
    }
    std::stringstream items(value.substr(colon + 1));
    for (std::string item; std::getline(items, item, ',');)
    {
        item = trim(item);
        if ((values.type == eTimeUsi && !std::regex_match(item, timeText)) ||
            (values.type < eFloat32Usi && !std::regex_match(item, wholeNumber)) ||
            ((values.type == eFloat32Usi || values.type == eFloat64Usi) && !std::regex_match(item, number)))
        {
            return false;
        }
        values.items.push_back(item);
    }
    return true;
}

// Reads the TEXT format; false at the first line it can't read. Throws on text that isn't UTF-8.
static bool readText(std::istream& in, File& file)
{
    file.elements.push_back(Element{0});
    Element* root = &file.elements[0];
    Element* current = nullptr;
    for (std::string line; std::getline(in, line);)
    {
        Converter().from_bytes(line);
        line = trim(line);
        size_t equals = line.find('=');
        if (line.empty() || line[0] == '#')
        {
            continue;
        }
        if (line == "[root]")
        {
            current = root;
        }
        else if (line == "[group]" || (line == "[channel]" && !root->children.empty()))
        {
            Element* parent = line == "[group]" ? root : root->children.back();
            file.elements.push_back(Element{parent == root ? 1 : 2});
            current = &file.elements.back();
            current->parent = parent;
            parent->children.push_back(current);
        }
        else if (current != nullptr && equals != std::string::npos && equals > 0)
        {
            std::string key = trim(line.substr(0, equals));
            std::string value = trim(line.substr(equals + 1));
            if (key == "values" && current->kind == 2)
            {
                if (!channelValues(value, current->values))
                {
                    return false;
                }
            }
            else
            {
                current->attributes.emplace_back(key, attribute(value));
            }
        }
        else
        {
            return false;
        }
    }
    return true;
}

template <class T> static T parse(const std::string& item)
{
    if (std::is_floating_point<T>::value)
    {
        return (T)strtod(item.c_str(), nullptr);
    }
    return std::is_signed<T>::value ? (T)strtoll(item.c_str(), nullptr, 10) : (T)strtoull(item.c_str(), nullptr, 10);
}

template <class T> static T scalar(void* handle, int* status)
{
    Container* container = as<Container>(handle);
    if (container->items.empty())
    {
        *status = eUSI_CONTAINER_ILLEGAL_INDEX;
        return 0;
    }
    return parse<T>(container->items[0]);
}

template <class T> static const T* array(void* handle, int*)
{
    Container* container = as<Container>(handle);
    container->array.resize(container->items.size() * sizeof(T));
    T* values = reinterpret_cast<T*>(container->array.data());
    for (size_t i = 0; i < container->items.size(); i++)
    {
        values[i] = parse<T>(container->items[i]);
    }
    return values;
}

extern "C"
{
    void usiInit() {}

    void usiCleanup() {}

    void usiRelease(void* handle)
    {
        delete static_cast<Handle*>(handle);
    }

    void* usiStringCreateW(const char16_t* text, int*)
    {
        return newString(text != nullptr ? text : u"");
    }

    const char16_t* usiStringCStrW(void* usString, int*)
    {
        return static_cast<UsiString*>(usString)->begin;
    }

    void usiStringFree(void* usString, int*)
    {
        delete static_cast<UsiString*>(usString);
    }

    void* usiGetEnvironment(unsigned, void*, unsigned, int*)
    {
        return static_cast<Handle*>(new Environment);
    }

    void usiEnvironmentSetParameter(void* environment, void* name, void* value, int* status)
    {
        Container* container = as<Container>(value);
        if (text(name) != "usiFormatStringTime" || container->type != eStringUsi || container->items.empty())
        {
            *status = eUSI_ILLEGAL_PARAMETER_VALUE;
            return;
        }
        *as<Environment>(environment)->timeFormat = container->items[0];
    }

    void* usiEnvironmentConnectFile(void* environment, void* file, void* storeType, unsigned, void*, void*, int* status)
    {
        if (text(storeType) != "TEXT")
        {
            return fail(status, eUSI_ENVIRONMENT_UNKNOWN_STORETYPE);
        }
        std::ifstream in(text(file));
        if (!in)
        {
            return fail(status, eUSI_ENVIRONMENT_CANNOT_OPEN_STORE);
        }
        std::shared_ptr<File> store = std::make_shared<File>();
        store->timeFormat = as<Environment>(environment)->timeFormat;
        bool read = false;
        try
        {
            read = readText(in, *store);
        }
        catch (const std::range_error&)
        {
        }
        return read ? newNode(store, nullptr) : fail(status, eUSI_STORE_NOT_MY_FILE);
    }

    void* usiNodeGetInstance(void* node, void* path, int* status)
    {
        Node* from = as<Node>(node);
        std::string query = text(path);
        if (query == "/##tdm_root")
        {
            return newNode(from->file, &from->file->elements[0]);
        }
        if (query == "group" && from->element != nullptr && from->element->kind == 2)
        {
            return newNode(from->file, from->element->parent);
        }
        return fail(status, eUSI_PATH_INVALID);
    }

    void* usiNodeGetInstList(void* node, void* path, int* status)
    {
        Node* from = as<Node>(node);
        if (from->element == nullptr || from->element->kind == 2 || text(path) != (from->element->kind == 0 ? "channelgroups" : "channels"))
        {
            return fail(status, eUSI_PATH_INVALID);
        }
        Node* list = static_cast<Node*>(newNode(from->file, nullptr));
        list->list = from->element->children;
        return static_cast<Handle*>(list);
    }

    unsigned usiInstListSize(void* list, int*)
    {
        return as<Node>(list)->list.size();
    }

    void* usiInstListGetAt(void* list, unsigned index, int* status)
    {
        Node* from = as<Node>(list);
        return index < from->list.size() ? newNode(from->file, from->list[index]) : fail(status, eUSI_INSTLIST_ILLEGAL_INDEX);
    }

    void* usiInstanceGetInstanceAttributes(void* instance, int*)
    {
        Node* from = as<Node>(instance);
        Container* names = newContainer(eStringUsi, from->file->timeFormat);
        for (const auto& attribute : from->element->attributes)
        {
            if (!isBase(from->element, attribute.first))
            {
                names->items.push_back(attribute.first);
            }
        }
        return static_cast<Handle*>(names);
    }

    void* usiInstanceGetBulk(void* instance, void* name, int* status)
    {
        Node* from = as<Node>(instance);
        std::string key = text(name);
        for (const auto& attribute : from->element->attributes)
        {
            if (attribute.first == key)
            {
                return newBulk(from->file, &attribute.second);
            }
        }
        return isBase(from->element, key) ? newBulk(from->file, &noValue) : fail(status, eUSI_INSTANCE_ATTRIBUTE_DOES_NOT_EXIST);
    }

    void* usiInstanceGetTypedMatrix(void* instance, unsigned matrixType, int* status)
    {
        Node* from = as<Node>(instance);
        if (matrixType != 2 || from->element == nullptr || from->element->kind != 1)
        {
            return fail(status, eUSI_INSTANCE_CANNOT_CREATE_MATRIX);
        }
        return newNode(from->file, from->element);
    }

    void* usiMatrixGetBulk(void* matrix, void* channel, int* status)
    {
        Element* element = as<Node>(channel)->element;
        if (element->values.type == eNoTypeUsi)
        {
            return fail(status, eUSI_BULK_NO_DATA_AVAILABLE);
        }
        return newBulk(as<Node>(matrix)->file, &element->values);
    }

    unsigned usiBulkSize(void* bulk, int*)
    {
        return as<Bulk>(bulk)->values->items.size();
    }

    uint64_t usiBulkSize64(void* bulk, int*)
    {
        return as<Bulk>(bulk)->values->items.size();
    }

    int usiBulkGetType(void* bulk, int*)
    {
        return as<Bulk>(bulk)->values->type;
    }

    void usiBulkSetRetrievalType(void* bulk, int type, int* status)
    {
        if (type != eStringUsi)
        {
            *status = eUSI_ILLEGAL_TYPE_CONVERSION;
            return;
        }
        as<Bulk>(bulk)->asText = true;
    }

    void usiContainerChangeType(void* handle, int type, int* status)
    {
        Container* container = as<Container>(handle);
        if (container->type != eTimeUsi || type != eStringUsi)
        {
            *status = eUSI_ILLEGAL_TYPE_CONVERSION;
            return;
        }
        for (std::string& item : container->items)
        {
            item = formatTime(item, *container->timeFormat);
        }
        container->type = eStringUsi;
        container->strings.clear();
    }

    void* usiBulkGetValuesSubset(void* bulk, uint64_t skip, uint64_t count, int* status)
    {
        Bulk* from = as<Bulk>(bulk);
        const std::vector<std::string>& items = from->values->items;
        if (skip > items.size())
        {
            return fail(status, eUSI_BULK_READ_FAILED);
        }
        Container* values = newContainer(from->values->type, from->file->timeFormat);
        values->items.assign(items.begin() + skip, items.begin() + skip + std::min<uint64_t>(count, items.size() - skip));
        if (from->asText && values->type == eTimeUsi)
        {
            usiContainerChangeType(static_cast<Handle*>(values), eStringUsi, status);
        }
        return static_cast<Handle*>(values);
    }

    void* usiBulkGetValues(void* bulk, int* status)
    {
        return usiBulkGetValuesSubset(bulk, 0, UINT64_MAX, status);
    }

    void* usiCreateContainer(int*)
    {
        return static_cast<Handle*>(newContainer(eNoTypeUsi, nullptr));
    }

    void usiContainerSetScalarString(void* handle, void* value, int*)
    {
        Container* container = as<Container>(handle);
        container->type = eStringUsi;
        container->items.assign(1, text(value));
        container->strings.clear();
    }

    unsigned usiContainerSize(void* handle, int*)
    {
        return as<Container>(handle)->items.size();
    }

    int usiContainerGetType(void* handle, int*)
    {
        return as<Container>(handle)->type;
    }

    void* usiContainerGetStringByIndex(void* handle, unsigned index, int* status)
    {
        Container* container = as<Container>(handle);
        if (index >= container->items.size())
        {
            return fail(status, eUSI_CONTAINER_ILLEGAL_INDEX);
        }
        for (size_t i = container->strings.size(); i < container->items.size(); i++)
        {
            container->strings.emplace_back(newString(Converter().from_bytes(container->items[i])));
        }
        return container->strings[index].get();
    }

    void* usiContainerGetScalarString(void* handle, int* status)
    {
        Container* container = as<Container>(handle);
        return container->items.empty() ? fail(status, eUSI_CONTAINER_ILLEGAL_INDEX) : newString(Converter().from_bytes(container->items[0]));
    }

#define USI_CONTAINER_GETTERS(Name, T) \
    T usiContainerGetScalar##Name(void* handle, int* status) { return scalar<T>(handle, status); } \
    const T* usiContainerGetArray##Name(void* handle, int* status) { return array<T>(handle, status); }

    USI_CONTAINER_GETTERS(Int8, int8_t)
    USI_CONTAINER_GETTERS(Int16, int16_t)
    USI_CONTAINER_GETTERS(Int32, int32_t)
    USI_CONTAINER_GETTERS(Int64, int64_t)
    USI_CONTAINER_GETTERS(UInt8, uint8_t)
    USI_CONTAINER_GETTERS(UInt16, uint16_t)
    USI_CONTAINER_GETTERS(UInt32, uint32_t)
    USI_CONTAINER_GETTERS(UInt64, uint64_t)
    USI_CONTAINER_GETTERS(Float32, float)
    USI_CONTAINER_GETTERS(Float64, double)
}
